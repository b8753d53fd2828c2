/*
 * Shows the signed-in user's message history with the server, grouped into day sections, and lets
 * the user write a note under a chosen category with optional photo and video attachments. The
 * first time the page appears, RefreshPage loads the first page of notes plus the note settings.
 * Pull-to-refresh then fetches further pages through GetNextMessages until an empty page sets
 * reachedEnd. Notes from the server (messages) and notes created on this device (localNotes) are
 * merged, sorted and regrouped by UpdateDisplay on every change, and collapsed day headers are
 * remembered in filters. Sending runs SendMessage, then AddNote, then QueueNote, which uploads
 * attachments and logs the note on a background task before posting UI updates back to the main
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

using NGraphics;
using Color = Xamarin.Forms.Color;
using Rect = NGraphics.Rect;
using NControl.Abstractions;

using Survey.Helper;

namespace talraRel
{

   /// <summary>
   /// The page is passed to AttachFilesPage as its callback; OnAttachMedia is where the chosen
   /// photo paths and video path arrive and are stored as pending attachments for the next send.
   /// </summary>
   public class MessagesPage : CustomPage, IAttachMediaCallback
   {
      /// <summary>
      /// Static, so listeners need no page instance; it is raised once per page, after the first
      /// RefreshPage on the first Appearing, whether or not that load succeeded.
      /// </summary>
      public static event App.EmptyHandler OnMessagesRead;

      /// <summary>
      /// Read only inside the first Appearing handler, so it must be set before the page is shown;
      /// when both flags are true, this one wins and OpenInStoreHelpOnStart is ignored.
      /// </summary>
      public bool OpenNewChatViewOnStart;
      public bool OpenInStoreHelpOnStart;

      /// <summary>
      /// Null until RefreshPage completes and also null when the settings request fails; every
      /// category, composer and button path checks it first.
      /// </summary>
      UserNoteSettingsModel settings;
      /// <summary>
      /// Builds the extra key/value data sent with a note: the selected subcategory's pairs, then
      /// latitude and longitude if a position is known. Returns null rather than an empty array
      /// when neither is available. For example, with no subcategory and a position of 47.6,
      /// -122.3, the result is the two pairs latitude="47.6" and longitude="-122.3".
      /// </summary>
      KeyValuePair<string, string>[] ActivePayload
      {
         get
         {
            List<KeyValuePair<string, string>> payloads = null;
            if (this.activeNoteSubcategory != null)
            {
               payloads = payloads ?? new List<KeyValuePair<string, string>>();
               payloads.AddRange(this.activeNoteSubcategory.AsPayload);
            }
            // A latitude or longitude of exactly 0 is treated as no fix, so coordinates are only
            // sent when both are non-zero.
            if (App.Position != null && App.Position.Latitude != 0 && App.Position.Longitude != 0)
            {
               payloads = payloads ?? new List<KeyValuePair<string, string>>();
               payloads.Add(new KeyValuePair<string, string>("latitude", App.Position.Latitude + ""));
               payloads.Add(new KeyValuePair<string, string>("longitude", App.Position.Longitude + ""));
            }
            return payloads?.ToArray();
         }
      }

      /// <summary>
      /// Server notes, appended one page at a time in the order they arrive; the last entry's
      /// timestamp is the cursor for the next page request.
      /// </summary>
      List<UserNoteModel> messages = new List<UserNoteModel>();
      /// <summary>
      /// Returns the grouped collection the list is currently bound to, or a fresh empty collection
      /// if nothing is bound or the source has another type, so callers can enumerate without null
      /// checks. The fresh collection is never attached to the list.
      /// </summary>
      ObservableCollection<Model.Grouping<string, UserNoteModel>> ActiveMessages
      {
         get
         {
            return this.listView?.ItemsSource == null ? new ObservableCollection<Model.Grouping<string, UserNoteModel>>() : this.listView.ItemsSource as ObservableCollection<Model.Grouping<string, UserNoteModel>> ?? new ObservableCollection<Model.Grouping<string, UserNoteModel>>();
         }
      }

      CustomListView listView = new CustomListView(typeof(MessagesChatBubbleCell), true, false)
      {
         VerticalOptions = LayoutOptions.FillAndExpand,
         BackgroundColor = UI.OffWhite,
         SeparatorVisibility = SeparatorVisibility.None,
         SeparatorColor = UI.OffWhite
      };
      /// <summary>
      /// Shown by UpdateDisplay only when there are no notes and the load-error view is hidden, so
      /// the two placeholders never appear together.
      /// </summary>
      EmptyHeaderView empty = new EmptyHeaderView
      {
         Title = "No Previous Messages",
         Description = "It doesn't appear that you have communicated with Fieldora just yet. Tap the 'New Message' button below to send us an inquiry!",
         IsVisible = false,
         BackgroundColor = UI.OffWhite
      };
      /// <summary>
      /// Shown when RefreshPage could not load settings; its tap handler runs RefreshPage again.
      /// </summary>
      EmptyHeaderView loadError = new EmptyHeaderView
      {
         Title = "Error Loading Messages",
         Description = "It looks like there was an issue loading your messages. Please check your connection and tap anywhere on this page to try again.",
         IsVisible = false,
         BackgroundColor = UI.OffWhite
      };

      /// <summary>
      /// Notes sent from this device or received by push while the page is open. Each one is
      /// removed by GetNextMessages once a server page contains a note with the same timestamp and
      /// text.
      /// </summary>
      List<UserNoteModel> localNotes = new List<UserNoteModel>();

      /// <summary>
      /// Header keys of collapsed day groups, such as "Today" or a long date string. Groupings are
      /// rebuilt on every redraw, so this list, not the collapsed flag on a grouping, is what keeps
      /// a group collapsed.
      /// </summary>
      List<string> filters = new List<string>();

      CardButton newMessageButton;
      NControlView attachments_count_bubble;

      StackLayout sendNoteLayout;
      CustomLabel categoryLabel;
      CustomLabel subcategoryLabel;
      /// <summary>
      /// Category and subcategory for the next note sent. They are set by RequestNoteCategory,
      /// ActivateNewMessage and ReplyMessage and read by SendMessage and ActivePayload.
      /// </summary>
      string activeNoteCategory;
      UserNoteSubcategory activeNoteSubcategory;
      CustomEditor textEntry;
      CustomLabel statusLabel;
      CustomLabel replyInfoLabel;
      Image attachMediaButton;
      CustomLabel mediaFilesLabel;

      StackLayout pushLayout, optOutLayout, loadingLayout;

      /// <summary>
      /// Stays true until the first Appearing has finished RefreshPage; OnNewMessage drops incoming
      /// pushes while it is true.
      /// </summary>
      bool initialLoad = true;

      /// <summary>
      /// Once the user closes the push banner, this stays false for the lifetime of this page, and
      /// CheckPushAvailability no longer shows the banner.
      /// </summary>
      bool showPushWarning = true;

      /// <summary>
      /// Files picked in AttachFilesPage that are not yet sent. SendMessage copies them into the
      /// note and then clears both fields.
      /// </summary>
      List<string> pendingPhotoAttachments;
      string pendingVideoAttachment;

      IShareHelper shareHelper = Xamarin.Forms.DependencyService.Get<IShareHelper>(Xamarin.Forms.DependencyFetchTarget.GlobalInstance);

      /// <summary>
      /// isLoading keeps RefreshPage and pull-to-refresh from fetching at the same time; reachedEnd
      /// turns true after the server returns an empty page.
      /// </summary>
      bool reachedEnd, isLoading;

      /// <summary>
      /// Builds the whole view tree and wires its handlers; no network request is made until the
      /// page first appears.
      /// </summary>
      public MessagesPage()
      {
         Title = "Messages";

         // The no-op action passed to the constructor is replaced straight away by the Command
         // assigned on the next line.
         var settingsToolbar = new ToolbarItem("Info", "help.png", () => { }, ToolbarItemOrder.Default, 0);
         settingsToolbar.Command = new CustomCommand(async delegate ()
         {
            var popup = new MessageLegendPopup(this);
            ShowPopup(popup);
            await popup.Task;
         });
         ToolbarItems.Add(settingsToolbar);

         var settingsToolbar2 = new ToolbarItem("Settings", "settings.png", () => { }, ToolbarItemOrder.Default, 0);
         settingsToolbar2.Command = new CustomCommand(delegate ()
         {
            Device.BeginInvokeOnMainThread(() => App.RootPage?.NavigateToPage(new ProfilePage(typeof(talraRel.Standard.Pages.User.NotificationOptionsStep))));
         });
         ToolbarItems.Add(settingsToolbar2);

         // Every bubble cell receives OnActionSelected, so actions chosen inside a cell are routed
         // back to this page.
         this.listView.ItemTemplate = new DataTemplate(() => new MessagesChatBubbleCell(this.OnActionSelected));

         this.loadError.GestureRecognizers.Add(new TapGestureRecognizer
         {
            Command = new Command(async () => await this.RefreshPage())
         });

         // Tapping a day header toggles that day's key in filters and flips the grouping's
         // collapsed flag, then redraws. Because UpdateDisplay builds new groupings, ApplyFilters
         // reapplies the collapse from filters on the redraw.
         this.listView.GroupHeaderTemplate = new DataTemplate(() =>
         {
            var cell = new MessageHistoryHeaderCell();
            cell.OnTapGesture += (context) =>
            {
               if (context is Model.Grouping<string, UserNoteModel> grouping)
               {
                  if (this.filters.Contains(grouping.Key))
                  {
                     this.filters.Remove(grouping.Key);
                  }
                  else
                  {
                     this.filters.Add(grouping.Key);
                  }
                  grouping.collapsed = !grouping.collapsed;
                  this.UpdateDisplay(true);
               }
            };
            return cell;
         });

         // Selection is cleared so the same row can be tapped again. A row whose upload failed is
         // queued again, unless an upload is already running; any other row opens the info popup.
         this.listView.ItemTapped += async (object sender, ItemTappedEventArgs e) =>
         {
            this.listView.SelectedItem = null;
            var userNote = (UserNoteModel)e?.Item;
            if (userNote!= null && userNote.is_failed_upload)
            {
               if (!userNote.is_uploading)
               {
                  this.QueueNote(userNote);
               }
               return;
            }
            var popup = new MessageInfoPopup(this, userNote);
            this.ShowPopup(popup);
            await popup.Task;
         };

         this.listView.IsPullToRefreshEnabled = true;
         // Pull-to-refresh loads the next page after the last loaded message, but only when no
         // load is running and the end has not been reached. The current last message is
         // remembered so the redraw can scroll back to it instead of jumping to the bottom.
         this.listView.RefreshCommand = new Command(async () =>
         {
            if (!this.isLoading && !this.reachedEnd)
            {
               this.isLoading = true;

               var currentLast = this.messages?.LastOrDefault();
               if (await this.GetNextMessages())
               {
                  this.UpdateDisplay(false, currentLast);
               }

               this.isLoading = false;
            }
            // Called on every path, including a skipped fetch, so the refresh indicator always
            // stops.
            this.listView.EndRefresh();
         });

         var noteHeader = new CustomLabel(NamedSize.Medium)
         {
            Style = UI.Styles.LabelCondensedSmall,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = UI.PlaceholderGrey,
            FontSize = 14,
            Text = "This is regarding..."
         };
         this.categoryLabel = new CustomLabel(NamedSize.Medium)
         {
            Style = UI.Styles.LabelCondensedLarge,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            FontSize = 19,
            Text = "{category_text}"
         };
         this.subcategoryLabel = new CustomLabel(NamedSize.Medium)
         {
            Style = UI.Styles.LabelBoldLarge,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            FontSize = 12,
            Text = "{subcategory_text}"
         };
         this.statusLabel = new CustomLabel(NamedSize.Medium)
         {
            Style = UI.Styles.LabelCondensedSmall,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            FontSize = 14,
            IsVisible = false,
         };
         this.replyInfoLabel = new CustomLabel(NamedSize.Medium)
         {
            Style = UI.Styles.LabelCondensedSmall,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            FontSize = 14,
            IsVisible = false,
         };
         this.textEntry = new CustomEditor(true)
         {
            Placeholder = "Please enter a message",
            HorizontalOptions = LayoutOptions.FillAndExpand,
            MaxHeight = 200,
            ReturnKey = CustomEntry.ReturnKeyType.Send,
            DisableReturnKeyIfEmpty = true
         };
         // Pressing the return key sends the message; the editor turns that key off while the text
         // is empty.
         this.textEntry.EnterPressed += delegate { this.SendMessage(); };
         // On Android only, the list scrolls to its newest message whenever the editor gains
         // focus, provided the last day group is not empty or collapsed.
         if (App.IsAndroid)
         {
            this.textEntry.Focused += (sender, e) =>
            {
               if (e.IsFocused && this.listView != null)
               {
                  if (this.listView.ItemsSource is ObservableCollection<Model.Grouping<string, UserNoteModel>> messages)
                  {
                     if (messages.LastOrDefault().HasItems())
                     {
                        this.ScrollMessages(ScrollToPosition.End);
                     }
                  }
               }
            };
         }

         #region messageHeader


         var messageHeader = new StackLayout()
         {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(5, 0),
            Children =
            {
               new StackLayout
               {
                  Orientation = StackOrientation.Horizontal,
                  HorizontalOptions = LayoutOptions.CenterAndExpand,
                  Children =
                  {
                     noteHeader,
                     new StackLayout
                     {
                        Orientation = StackOrientation.Vertical,
                        Spacing = 0,
                        Padding = 0,
                        Children =
                        {
                           this.categoryLabel,
                           this.subcategoryLabel
                        }
                     },
                  }
               }
            }
         };
         // Tapping the "This is regarding..." header reopens the category picker, so the user can
         // change the category before sending.
         messageHeader.GestureRecognizers.Add(new TapGestureRecognizer
         {
            Command = new Command(async () =>
            {
               await this.RequestNoteCategory();
            })
         });

         this.attachMediaButton = new Image()
         {
            HeightRequest = 40,
            WidthRequest = 40,
            Source = ImageSource.FromFile("attachment_icon.png")
         };
         // With proportional bounds of (0, 0, 1, 1), the attachment icon fills its whole 40x40
         // AbsoluteLayout.
         AbsoluteLayout.SetLayoutFlags(this.attachMediaButton, AbsoluteLayoutFlags.All);
         AbsoluteLayout.SetLayoutBounds(this.attachMediaButton, new Rectangle(0, 0, 1, 1));

         this.mediaFilesLabel = new CustomLabel(NamedSize.Medium)
         {
            Text = "",
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            FontSize = 10,
            TextColor = UI.White,
            FontFamily = UI.FontRegularBold,
            Margin = new Thickness(0, App.IsAndroid ? 0 : 1, 0, 0)
         };
         // Draws a filled circle in the highlight color across the view's full bounds, as the
         // background behind the attachment count label.
         this.attachments_count_bubble = new NControlView(delegate (ICanvas canvas, Rect rect) 
         {
            canvas.FillEllipse(new Rect(0, 0, rect.Width, rect.Height), UI.ToNGraphicsColor(UI.Highlight));
         })
         {
            HeightRequest = 15,
            WidthRequest = 15,
            Content = this.mediaFilesLabel,
            IsVisible = false
         };
         // Pins the count bubble to the top-left corner at its natural size, on top of the
         // attachment icon.
         AbsoluteLayout.SetLayoutFlags(this.attachments_count_bubble, AbsoluteLayoutFlags.PositionProportional);
         AbsoluteLayout.SetLayoutBounds(this.attachments_count_bubble, new Rectangle(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

         var attachMediaLayout = new AbsoluteLayout()
         {
            HeightRequest = 40,
            WidthRequest = 40,
            GestureRecognizers =
            {
               new TapGestureRecognizer
               {
                  // Opens the attachment picker modally and hands it the current pending photos
                  // and video, so an existing selection can be edited rather than started again.
                  Command = new CustomCommand(async delegate () {
                     await this.Navigation.PushModalAsync(new NavigationPage(new AttachFilesPage(true, this, this.pendingPhotoAttachments, this.pendingVideoAttachment))
                     {
                        BarTextColor = UI.White,
                        BarBackgroundColor = UI.Highlight,
                        BackgroundColor = UI.White
                     }, App.ShouldAnimate);
                  })
               }
            },
            Children =
            {
               this.attachMediaButton,
               this.attachments_count_bubble
            }
         };


         // Hidden until a category is chosen. ActivateNewMessage and ReplyMessage show it and hide
         // newMessageButton, so only one of the two is ever visible.
         this.sendNoteLayout = new StackLayout()
         {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Fill,
            Spacing = 0,
            Padding = 0,
            IsVisible = false,
            BackgroundColor = UI.White,
            Children =
            {
               new StackLayout
               {
                  Orientation = StackOrientation.Vertical,
                  Spacing = 10,
                  Padding = new Thickness(10),
                  Children =
                  {
                     new StackLayout
                     {
                        Orientation = StackOrientation.Vertical,
                        Spacing = 5,
                        Padding = 0,
                        Children =
                        {
                           messageHeader,
                           this.replyInfoLabel,
                           this.statusLabel
                        }
                     },
                     new StackLayout
                     {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.Start,
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                           attachMediaLayout,
                           this.textEntry
                        }
                     }
                  }
               }
            }
         };
         #endregion

         // Its visibility comes from settings.allow_user_note through UpdateNoteDisplay; tapping
         // it starts the category prompt.
         this.newMessageButton = new CardButton
         {
            Text = "New Message",
            BorderThickness = 0,
            BorderColor = UI.PlaceholderGrey,
            BackgroundColor = UI.Green,
            TextColor = UI.White,
            FontSize = 15,
            Margin = 15,
            Icon = "plusWhite.png",
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Fill,
         };
         this.newMessageButton.View.Spacing = 10;
         this.newMessageButton.GestureRecognizers.Add(new TapGestureRecognizer
         {
            Command = new Command(async () =>
            {
               await this.RequestNoteCategory();
            })
         });

         #region loadingLayout
         // Visible from construction until the first RefreshPage completes, and never shown again
         // after that.
         this.loadingLayout = new StackLayout()
         {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            HeightRequest = 300,
            BackgroundColor = UI.OffWhite,
            Children =
            {
               new CustomLabel(NamedSize.Medium)
               {
                  HorizontalOptions = LayoutOptions.CenterAndExpand,
                  VerticalOptions = LayoutOptions.CenterAndExpand,
                  VerticalTextAlignment = TextAlignment.Center,
                  HorizontalTextAlignment = TextAlignment.Center,
                  Text = "Loading...",
                  TextColor = UI.Highlight
               }
            }
         };
         #endregion
         #region push

         // Closing the push banner also clears showPushWarning, so later calls to
         // CheckPushAvailability keep it hidden.
         var pushDismiss = new TapGestureRecognizer
         {
            Command = new Command(() =>
            {
               this.showPushWarning = false;
               if (this.pushLayout != null)
               {
                  this.pushLayout.IsVisible = false;
               }
            })
         };
         var pushClose = new Image
         {
            HorizontalOptions = LayoutOptions.EndAndExpand,
            WidthRequest = 14,
            HeightRequest = 14,
            Source = ImageSource.FromFile("ic_clear_black_36dp.png"),
            GestureRecognizers = { pushDismiss }
         };

         var pushWarning = new FormattedString();
         pushWarning.Spans.Add(new Span
         {
            Text = "It doesn't appear that you have push notifications enabled. This will restrict your ability to communicate with us. ",
            FontFamily = UI.FontRegular,
            FontSize = 12
         });

         pushWarning.Spans.Add(new Span
         {
            Text = "Tap here to enable now.",
            FontAttributes = FontAttributes.Bold,
            FontFamily = UI.FontRegularBold,
            FontSize = 12
         });
         this.pushLayout = new StackLayout()
         {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(14, 10, 14, 10),
            Spacing = 4,
            IsVisible = false,
            BackgroundColor = UI.OffYellow,
            Children =
            {
               new StackLayout
               {
                  Spacing = 0,
                  Padding = 0,
                  Orientation = StackOrientation.Horizontal,
                  HorizontalOptions = LayoutOptions.FillAndExpand,
                  Children =
                  {
                     new CustomLabel(NamedSize.Small)
                     {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.End,
                        TextColor = UI.MessageTextGrey,
                        FontFamily = UI.FontCondensedBold,
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 16,
                        Text = "Warning: Push notifications are disabled."
                     },
                     pushClose
                  }
               },
               new CustomLabel(NamedSize.Medium)
               {
                  HorizontalOptions = LayoutOptions.FillAndExpand,
                  VerticalOptions = LayoutOptions.CenterAndExpand,
                  VerticalTextAlignment = TextAlignment.Center,
                  HorizontalTextAlignment = TextAlignment.Start,
                  TextColor = UI.MessageTextGrey,
                  FontSize = 12,
                  FormattedText = pushWarning
               }
            }
         };
         #endregion
         #region optout Layout
         // Unlike the push banner, closing this one only hides it; the next CheckPushAvailability
         // can show it again.
         var optOutDismiss = new TapGestureRecognizer
         {
            Command = new Command(() =>
            {
               if (this.optOutLayout != null)
               {
                  this.optOutLayout.IsVisible = false;
               }
            })
         };
         var optOutClose = new Image
         {
            HorizontalOptions = LayoutOptions.EndAndExpand,
            WidthRequest = 14,
            HeightRequest = 14,
            Source = ImageSource.FromFile("ic_clear_black_36dp.png"),
            GestureRecognizers = { optOutDismiss }
         };

         var optOutWarning = new FormattedString();
         optOutWarning.Spans.Add(new Span
         {
            Text = "It appears that you have opted out of all communication from us. You will only see messages from us on this page. ",
            FontFamily = UI.FontRegular,
            FontSize = 12
         });

         optOutWarning.Spans.Add(new Span
         {
            Text = "Tap here to update settings.",
            FontAttributes = FontAttributes.Bold,
            FontFamily = UI.FontRegularBold,
            FontSize = 12
         });
         this.optOutLayout = new StackLayout()
         {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(14, 10, 14, 10),
            Spacing = 4,
            BackgroundColor = UI.OffYellow,
            IsVisible = false,
            Children =
            {
               new StackLayout
               {
                  Spacing = 0,
                  Padding = 0,
                  Orientation = StackOrientation.Horizontal,
                  HorizontalOptions = LayoutOptions.FillAndExpand,
                  Children =
                  {
                     new CustomLabel(NamedSize.Small)
                     {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.End,
                        TextColor = UI.MessageTextGrey,
                        FontFamily = UI.FontCondensedBold,
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 16,
                        Text = "Warning: Communications Disabled."
                     },
                     optOutClose
                  }
               },
               new CustomLabel(NamedSize.Medium)
               {
                  HorizontalOptions = LayoutOptions.FillAndExpand,
                  VerticalOptions = LayoutOptions.CenterAndExpand,
                  VerticalTextAlignment = TextAlignment.Center,
                  HorizontalTextAlignment = TextAlignment.Start,
                  TextColor = UI.MessageTextGrey,
                  FontSize = 12,
                  FormattedText = optOutWarning
               }
            }
         };
         #endregion
         // Tapping the push banner opens the operating system's notification settings for the app.
         this.pushLayout.GestureRecognizers.Add(new TapGestureRecognizer
         {
            Command = new Command(() =>
            {
               App.DeviceInfo?.LaunchApplicationSettings(SettingsPageType.NOTIFICATIONS);
            })
         });
         this.optOutLayout.GestureRecognizers.Add(new TapGestureRecognizer
         {
            Command = new Command(() =>
            {
               Device.BeginInvokeOnMainThread(()=> App.RootPage?.NavigateToPage(new ProfilePage(typeof(talraRel.Standard.Pages.User.NotificationOptionsStep))));
            })
         });

         // Children are stacked top to bottom in this order: banners, loading and empty or error
         // placeholders, the list, then the button or the composer.
         var layout = new StackLayout()
         {
            Padding = 0,
            Spacing = 0,
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Children =
            {
               this.pushLayout,
               this.optOutLayout,
               this.loadingLayout,
               this.empty,
               this.loadError,
               this.listView,
               this.newMessageButton,
               this.sendNoteLayout
            }
         };

         // The first appearance only refreshes the page, resets the new-message count, optionally
         // opens the composer and raises OnMessagesRead. Every appearance re-checks push status
         // and subscribes to App.OnNewMessage, which Disappearing undoes so the handler is not
         // attached twice.
         this.Appearing += async (sender, e) =>
         {
            if (this.initialLoad)
            {
               await this.RefreshPage();
               this.initialLoad = false;
               talraRel.Helpers.Settings.NewMessageCount = 0;

               if (this.OpenNewChatViewOnStart)
               {
                  await this.RequestNoteCategory();
               }
               else if (this.OpenInStoreHelpOnStart)
               {
                  // Finds the first category whose lowercased title contains "in-store support"
                  // and opens the composer for it straight away, skipping the subcategory prompt.
                  // If no title matches, the normal category picker is shown instead.
                  var category = this.settings?.user_note_categories?.FirstOrDefault(x => x.title.ToLower().Contains("in-store support"));
                  if (category != null)
                  {
                     this.ActivateNewMessage(category.title);
                  }
                  else
                  {
                     await this.RequestNoteCategory();
                  }
               }

               if (OnMessagesRead != null)
                  OnMessagesRead();
            }

            await CheckPushAvailability();
            App.OnNewMessage += OnNewMessage;
         };

         this.Disappearing += (sender, e) =>
         {
            // Stamps the time the user left the page, in UTC, and detaches the push handler that
            // Appearing attached.
            talraRel.Helpers.Settings.LastMessageReadTime = DateTime.UtcNow;
            App.OnNewMessage -= OnNewMessage;
         };

         this.Content = layout;

         this.BackgroundColor = UI.OffWhite;
      }

      protected override int GetRestorePriority()
      {
         return 1;
      }

      /// <summary>
      /// Fetches notes first, then settings, keeping isLoading true throughout so pull-to-refresh
      /// cannot run in parallel. The error view depends only on settings, so a failed notes request
      /// with working settings shows the empty view rather than the error. When this runs again
      /// after an error, paging resumes from the last loaded timestamp.
      /// </summary>
      async Task RefreshPage()
      {
         this.isLoading = true;
         UI.Busy(this);
         await this.GetNextMessages();
         this.settings = await App.Api.GetUserNoteSettings();
         UI.NotBusy(this);

         this.loadingLayout.IsVisible = false;
         this.loadError.IsVisible = this.settings == null;

         this.UpdateDisplay();
         this.UpdateNoteDisplay();


         this.isLoading = false;
      }

      /// <summary>
      /// Re-checks push status when the app returns to the foreground, so the banners reflect any
      /// change made in system settings while away.
      /// </summary>
      protected override async void OnEnterForeground(App sender)
      {
         base.OnEnterForeground(sender);
         await CheckPushAvailability();
      }

      /// <summary>
      /// Turns an incoming push into a local note of type "push", stamped with the current UTC
      /// time, and redraws on the main thread. Pushes that arrive before the first load finishes
      /// are dropped. The return value is App.IsInForeground, computed before the posted UI update
      /// runs.
      /// </summary>
      public bool OnNewMessage(string author, string message)
      {
         Device.BeginInvokeOnMainThread(() =>
         {
            if (!this.initialLoad)
            {
               var note = new UserNoteModel
               {
                  note_type = "push",
                  timestamp = DateTime.UtcNow,
                  text = message,
                  author = author,
                  created_by = author
               };
               this.AddNote(note);
               this.UpdateDisplay();
            }
         });
         return App.IsInForeground;
      }

      /// <summary>
      /// A null action is ignored; otherwise the action's own handler receives this page and the
      /// note it was chosen on.
      /// </summary>
      public async Task OnActionSelected(UserNoteAction action, UserNoteModel userNote)
      {
         if (action != null)
         {
            await action.onSelected(this, userNote);
         }
      }

      #region Display Updates

      public void ScrollToLastMessage()
      {
         this.ScrollMessages(ScrollToPosition.End);
      }

      /// <summary>
      /// The cursor is the UTC ticks of the last loaded message's timestamp, or 0 when none are
      /// loaded, and 100 notes are requested at a time. For example, if the first call (start 0)
      /// returns 100 notes, the next call starts at the 100th note's ticks. A non-empty page is
      /// appended and any local notes with a matching timestamp and text are removed. An empty page
      /// ends paging and turns off pull-to-refresh. A null response changes nothing and returns
      /// false, so the fetch can be retried.
      /// </summary>
      private async Task<bool> GetNextMessages()
      {
         var start = this.messages?.LastOrDefault()?.timestamp.ToUniversalTime().Ticks ?? 0;
         var number = 100;
         var response = await App.Api.GetUserNotes(start, number);
         if (response != null && response.HasItems())
         {
            this.messages.AddRange(response);
            this.localNotes.RemoveAll(x => response.Any(y => y.timestamp == x.timestamp && y.text == x.text));
            return true;
         }
         else if (response != null)
         {
            this.reachedEnd = true;
            this.listView.IsPullToRefreshEnabled = false;
         }
         return false;
      }


      /// <summary>
      /// Rebuilds and rebinds the entire grouped source on every call. scrollToBottom takes
      /// precedence over scrollToItem, so callers that want to scroll to a specific note must pass
      /// false first.
      /// </summary>
      public void UpdateDisplay(bool scrollToBottom = true, UserNoteModel scrollToItem = null)
      {
         // Server messages and notes created on this device are merged on every redraw. A local
         // note is dropped from localNotes once a page returns it from the server, so it shows
         // once.
         List<UserNoteModel> allNotes = this.messages.AsNotNull().Concat(this.localNotes.AsNotNull()).ToList();
         this.empty.IsVisible = !allNotes.HasItems() && !this.loadError.IsVisible;
         // Sort ascending by timestamp
         allNotes.Sort((x, y) => DateTime.Compare(x.timestamp, y.timestamp));

         // Describe the note each reply refers to
         var payloads = allNotes.Where(x => !string.IsNullOrEmpty(x.referenced_note_id) && string.IsNullOrEmpty(x.referenced_note_message));
         // Only replies that have no description yet are filled in, so each description is
         // computed once and kept on the model. If the referenced note is not loaded, the
         // description stays empty and is tried again on the next redraw.
         foreach (var note in payloads)
         {
            var referencedNote = allNotes.FirstOrDefault(x => x._id == note.referenced_note_id);
            if (referencedNote != null)
               note.referenced_note_message = string.Format("In Response to {0} from {1}", referencedNote.author_first, referencedNote.local_timestamp.ToString("g"));
         }

         // Notes are grouped by their local calendar date, with headers from FormatDate. GroupBy
         // keeps the order in which keys first appear, so the groups follow the sorted order of
         // the notes.
         var grouped = allNotes.GroupBy(message => message.local_timestamp.Date).Select(messageGroup =>
         {
            return new Model.Grouping<string, UserNoteModel>(FormatDate(messageGroup.Key), messageGroup);
         });

         var withSpacing = new ObservableCollection<Model.Grouping<string, UserNoteModel>>(grouped);
         // Marks the final note of every group except the last group as last_in_group. Groups are
         // compared by key, and keys are unique per date, so only the newest day is left out.
         foreach (var group in withSpacing)
         {
            if (group.Key != grouped.Last().Key)
            {
               group.Last().last_in_group = true;
            }
         }

         // Collapsed groups are emptied here, after the marking above, leaving only their headers.
         // Nothing is lost, because these groupings are rebuilt from messages and localNotes on
         // every call.
         ApplyFilters(withSpacing, this.filters);
         this.listView.ItemsSource = withSpacing;
         // Scrolling only happens when the last group still has items, so a collapsed final day
         // suppresses it. Outside Android, the scroll is posted to the main thread so it runs
         // after the current work that bound the new ItemsSource.
         if (withSpacing.LastOrDefault().HasItems() && scrollToBottom)
         {
            if (App.IsAndroid)
            {
               this.ScrollMessages(ScrollToPosition.End);
            }
            else
            {
               Device.BeginInvokeOnMainThread(() => this.ScrollMessages(ScrollToPosition.End));
            }
         }
         else if (withSpacing.LastOrDefault().HasItems() && scrollToItem != null)
         {
            if (App.IsAndroid)
            {
               this.ScrollMessages(ScrollToPosition.Start, scrollToItem);
            }
            else
            {
               Device.BeginInvokeOnMainThread(() => this.ScrollMessages(ScrollToPosition.Start, scrollToItem));
            }
         }
      }

      /// <summary>
      /// Uses the group that contains the given note, falling back to the last group; the target
      /// item is the note itself or, without a note, the last item of that group. It returns
      /// without scrolling when there is nothing to scroll to. On Android, both positions are
      /// mapped to MakeVisible.
      /// </summary>
      void ScrollMessages(ScrollToPosition position, UserNoteModel note = null)
      {
         // Group we want to jump to
         var group = note != null ? this.ActiveMessages.FirstOrDefault(x => x.HasItems() && x.Contains(note)) : null;
         if (group == null)
            group = this.ActiveMessages.LastOrDefault();

         // Item we want to jump to
         var item = note ?? group?.LastOrDefault();
         if (item == null)
            return;


         switch (position)
         {
            case ScrollToPosition.Start:
               this.listView.ScrollTo(item, group, App.IsAndroid ? ScrollToPosition.MakeVisible : ScrollToPosition.Start, false);
               break;
            case ScrollToPosition.End:
               this.listView.ScrollTo(item, group, App.IsAndroid ? ScrollToPosition.MakeVisible : ScrollToPosition.End, false);
               break;
         }
      }

      /// <summary>
      /// Without settings, the new-message button is hidden; otherwise it follows allow_user_note.
      /// The composer's visibility is not changed here.
      /// </summary>
      void UpdateNoteDisplay()
      {
         if (this.settings == null)
         {
            if (this.newMessageButton != null)
            {
               this.newMessageButton.IsVisible = false;
            }
            return;
         }

         if (this.newMessageButton != null)
         {
            this.newMessageButton.IsVisible = this.settings.allow_user_note;
         }
      }

      /// <summary>
      /// Static, so it is shared by every page instance in the process. It starts as null, which
      /// means the first check always logs a state change; after that, a change is logged only when
      /// the push state differs from the previous check.
      /// </summary>
      static bool? LAST_PUSH_CHECK = null;

      private async Task CheckPushAvailability()
      {
         if (App.DeviceInfo != null)
         {
            var isPushEnabled = await App.DeviceInfo.IsPushEnabled();
            if (this.pushLayout != null)
            {
               this.pushLayout.IsVisible = !isPushEnabled && this.showPushWarning;
            }
            if (isPushEnabled != LAST_PUSH_CHECK)
            {
               await App.Api.LogStateChange(isPushEnabled ? UserStateEnum.push_enabled : UserStateEnum.push_disabled);
               LAST_PUSH_CHECK = isPushEnabled;
            }
            // The opt-out banner shows only when push is enabled and the user has an opt-out date
            // set, that is, one that is not DateTime.MinValue.
            this.optOutLayout.IsVisible = isPushEnabled && App.User != null && App.User.optout_date != DateTime.MinValue;
         }
      }

      #endregion

      #region Send Message UI

      /// <summary>
      /// Returns at once when settings are not loaded. The chosen category must match a configured
      /// title exactly before the composer opens, so a cancelled sheet never activates it: a result
      /// of "Cancel" matches no category and finds no subcategories.
      /// </summary>
      async Task RequestNoteCategory()
      {
         if (this.settings == null)
         {
            return;
         }
         var category = string.Empty;

         // Ask for message category if user doesn't have one pre-selected.
         if (this.settings.user_note_categories.HasItems())
         {
            string[] sheetContent = this.settings.user_note_categories.Select(x => x.title).ToList().ToArray();
            category = await this.DisplayActionSheet("This message is regarding...", "Cancel", null, sheetContent);
         }

         if (category.IsValid())
         {
            // Ask for subcategory if it's available
            this.activeNoteSubcategory = null;
            if (await this.HasSubcategories(category))
            {
               var subcategories = await this.GetSubcategories(category);
               var titles = subcategories.Select(x => x.title).ToArray();
               var selectedSubcategory = await this.DisplayActionSheet("Specifically...", "Skip", null, titles);
               if (selectedSubcategory.IsValid())
               {
                  this.activeNoteSubcategory = subcategories.FirstOrDefault(x => x.title == selectedSubcategory);
               }
            }
         }

         if (category.IsValid() && this.settings.user_note_categories.Any(x => x.title == category))
         {
            this.ActivateNewMessage(category);
         }
      }

      /// <summary>
      /// Swaps the button for the composer and shows the category, with the subcategory title in
      /// double quotes; for example, a subcategory titled Order 12 is shown as "Order 12". The
      /// subcategory label is hidden when no subcategory is active.
      /// </summary>
      void ActivateNewMessage(string category)
      {
         this.newMessageButton.IsVisible = false;
         this.sendNoteLayout.IsVisible = true;
         this.categoryLabel.Text = category;
         this.activeNoteCategory = category;
         this.subcategoryLabel.Text = this.activeNoteSubcategory == null ? "" : string.Format("\"{0}\"", this.activeNoteSubcategory.title);
         this.subcategoryLabel.IsVisible = subcategoryLabel.Text.IsValid();
      }

      /// <summary>
      /// If no category is active, it reuses the category of the user's most recent categorized
      /// message when that message is under 3 days old: a message 2 days old is reused without a
      /// prompt, while one 4 days old triggers RequestNoteCategory. The reply marker is set even if
      /// that prompt is cancelled, and SendMessage reads it later. The redraw scrolls to the note
      /// being answered.
      /// </summary>
      public async Task ReplyMessage(UserNoteModel note)
      {
         if (note != null)
         {
            if (string.IsNullOrEmpty(this.activeNoteCategory))
            {
               if (this.messages.HasItems())
               {
                  // Searches messages in the order the pages arrived, not in sorted order, and
                  // considers only server notes.
                  var previousCategoryMessage = this.messages.LastOrDefault(x => x.is_user_message && !string.IsNullOrEmpty(x.note_category));
                  if (previousCategoryMessage != null)
                  {
                     //under 3 days and was created by user
                     if (previousCategoryMessage.local_timestamp > DateTime.UtcNow.AddDays(-3))
                     {
                        this.newMessageButton.IsVisible = false;
                        this.sendNoteLayout.IsVisible = true;
                        this.categoryLabel.Text = previousCategoryMessage.note_category;
                        this.activeNoteCategory = previousCategoryMessage.note_category;
                        this.activeNoteSubcategory = null;
                        this.subcategoryLabel.Text = "";
                        this.subcategoryLabel.IsVisible = false;
                     }
                     else
                     {
                        await RequestNoteCategory();
                     }
                  }
                  else
                  {
                     await RequestNoteCategory();
                  }
               }
               else
               {
                  await RequestNoteCategory();
               }
            }

            // UI Update
            this.messages.AsNotNull().ForEach(x => x.is_replying = false);
            note.is_replying = true;
            this.replyInfoLabel.Text = string.Format("In Reponse to {0} from {1}", note.author_first, note.local_timestamp.ToString("g"));
            this.replyInfoLabel.IsVisible = true;
            this.UpdateDisplay(false, note);
         }
      }

      /// <summary>
      /// Clears the reply state for this note only and redraws, keeping the list positioned at that
      /// note.
      /// </summary>
      public void DeselectReply(UserNoteModel note)
      {
         if (note != null)
         {
            note.is_replying = false;
            this.replyInfoLabel.Text = "";
            this.replyInfoLabel.IsVisible = false;
            this.UpdateDisplay(false, note);
         }
      }

      async Task<bool> HasSubcategories(string categoryTitle)
      {
         var subcategories = await this.GetSubcategories(categoryTitle);
         return subcategories.HasItems();
      }

      /// <summary>
      /// Returns an empty list, never null, when settings or the category are missing. The
      /// category's own subcategories come first, followed by entries generated from its shims. The
      /// two known shim names add one entry per survey, using the survey id as index and the shim
      /// name as payload_key, and load App.Surveys only if it is not cached yet. Unknown shim names
      /// are ignored, and duplicates are removed with UserNoteSubcategory.DefaultComparer.
      /// </summary>
      async Task<List<UserNoteSubcategory>> GetSubcategories(string categoryTitle)
      {
         List<UserNoteSubcategory> subcategories = new List<UserNoteSubcategory>();
         if (this.settings?.user_note_categories == null)
         {
            return subcategories;
         }
         var category = this.settings.user_note_categories.FirstOrDefault(x => x.title == categoryTitle);
         if (category == null)
         {
            return subcategories;
         }
         if (category.subcategories.HasItems())
         {
            subcategories.AddRange(category.subcategories);
         }
         if (category.subcategory_shims.HasItems())
         {
            foreach (var subcategoryShim in category.subcategory_shims)
            {
               switch (subcategoryShim)
               {
                  case "subcategory_assigned_surveys":
                     App.Surveys = App.Surveys ?? await Model.Load<SurveyListModel>();
                     var assignedSurveys = App.Surveys.assigned_surveys;
                     subcategories.AddRange(assignedSurveys.Select(x => new UserNoteSubcategory { index = x._id, title = x.title, payload_key = subcategoryShim }));
                     break;
                  case "subcategory_all_surveys":
                     App.Surveys = App.Surveys ?? await Model.Load<SurveyListModel>();
                     var combinedSurveys = App.Surveys.combined_surveys;
                     subcategories.AddRange(combinedSurveys.Select(x => new UserNoteSubcategory { index = x._id, title = x.title, payload_key = subcategoryShim }));
                     break;
               }
            }
         }
         subcategories = subcategories.Distinct(new UserNoteSubcategory.DefaultComparer()).ToList();
         return subcategories;
      }

      /// <summary>
      /// Dates are compared with local DateTime.Today: today's date gives "Today", the day before
      /// gives "Yesterday", and any other date uses the culture's long date pattern "D". These
      /// strings are also the keys stored in filters.
      /// </summary>
      public string FormatDate(DateTime date)
      {
         if (date.Date == DateTime.Today)
         {
            return "Today";
         }
         else if (date.Date == DateTime.Today.AddDays(-1))
         {
            return "Yesterday";
         }
         else
         {
            return date.ToString("D");
         }
      }

      /// <summary>
      /// For each group whose key is in filters, sets collapsed and removes its items; all other
      /// groups are marked as expanded.
      /// </summary>
      void ApplyFilters(ObservableCollection<Model.Grouping<string, UserNoteModel>> notes, List<string> filters)
      {
         foreach (var note in notes)
         {
            if (filters.Contains(note.Key))
            {
               note.collapsed = true;
               note.Clear();
            }
            else
            {
               note.collapsed = false;
            }
         }
      }


      #endregion

      #region Send Out Messages
      /// <summary>
      /// Returns false without changes if the editor is missing or its text is not valid. The text
      /// and pending attachments are moved into a new inbound note and the inputs are cleared. The
      /// reply target is the first server note flagged is_replying. The note is then added locally
      /// and queued for upload. Dimming the status label marks the previous status as stale until
      /// UpdateStatus sets it back to full opacity.
      /// </summary>
      bool SendMessage()
      {
         if (this.textEntry == null || !this.textEntry.Text.IsValid())
         {
            return false;
         }

         // UI Update
         this.statusLabel.Opacity = 0.5;
         var noteText = this.textEntry.Text;
         this.textEntry.Text = "";
         this.textEntry.Unfocus();

         // The photos are copied into a new list, and the video is appended to the same list, so
         // clearing the pending fields below does not affect the note.
         var localAttachments = this.pendingPhotoAttachments.AsNotNull().ToList();
         if (this.pendingVideoAttachment.IsValid())
         {
            localAttachments.Add(this.pendingVideoAttachment);
         }
         this.pendingPhotoAttachments = null;
         this.pendingVideoAttachment = null;

         // Machine Update
         var userNote = new UserNoteModel
         {
            note_type = "push_inbound",
            timestamp = DateTime.UtcNow,
            text = noteText,
            user_id = App.User?._id,
            author = App.User?.full_name,
            note_category = this.activeNoteCategory,
            referenced_note_id = this.messages?.FirstOrDefault(x => x.is_replying)?._id,
            local_attachments = localAttachments
         };
         // Captures the category, subcategory and position payload as they are at send time.
         userNote.converted_payload = this.ActivePayload;

         // The reply marker is cleared only after its id has been stored on the note.
         if (!string.IsNullOrEmpty(userNote.referenced_note_id))
         {
            this.messages.First(x => x.is_replying).is_replying = false;
            this.replyInfoLabel.Text = "";
            this.replyInfoLabel.IsVisible = false;
         }

         // Machine Update
         App.GAHelper?.TrackEvent("Messages", "SendMessage", this.activeNoteCategory, 0);
         this.AddNote(userNote);
         this.QueueNote(userNote);
         return true;
      }

      /// <summary>
      /// An empty message hides the label; with no color given, the default Color is used.
      /// </summary>
      private void UpdateStatus(string message, Color color = default(Color))
      {
         this.statusLabel.Opacity = 1;
         this.statusLabel.Text = message;
         this.statusLabel.TextColor = color;
         this.statusLabel.IsVisible = message.IsValid();
      }


      /// <summary>
      /// The bubble shows the photo count plus one if a video is pending; for example, 2 photos and
      /// a video show "3". With nothing pending, the bubble is hidden.
      /// </summary>
      private void UpdateAttachmentLabel()
      {
         if ((this.pendingPhotoAttachments.HasItems() || this.pendingVideoAttachment.IsValid()))
         {
            int count = this.pendingPhotoAttachments?.Count ?? 0;
            if (this.pendingVideoAttachment.IsValid())
            {
               count++;
            }

            this.mediaFilesLabel.Text = string.Format("{0}", count);
            this.attachments_count_bubble.IsVisible = true;
         }
         else
         {
            this.mediaFilesLabel.Text = "";
            this.attachments_count_bubble.IsVisible = false;
         }
      }

      /// <summary>
      /// Removing "Today" from filters reopens that group, which is where a note stamped with the
      /// current time lands on the next redraw. The callers redraw after this call: OnNewMessage
      /// does so directly, and SendMessage does so through QueueNote.
      /// </summary>
      private void AddNote(UserNoteModel userNote)
      {
         this.localNotes.Add(userNote);
         if (this.filters.HasItems())
         {
            this.filters.Remove("Today");
         }
         this.ScrollMessages(ScrollToPosition.End, userNote);
      }

      /// <summary>
      /// Marks the note as uploading and redraws, then does the network work on a background task
      /// and posts every UI change back to the main thread. If any attachment fails, the note is
      /// flagged as failed and is not logged, and tapping it re-runs this method with all of its
      /// attachments. Otherwise the remote URLs become the note's attachments and the note is
      /// logged; a false or null result from the log call leaves the note flagged as failed.
      /// </summary>
      private void QueueNote(UserNoteModel userNote)
      {
         if (userNote != null)
         {
            userNote.is_uploading = true;
         }
         this.UpdateDisplay();
         Task.Run(async () =>
         {
            if (userNote != null && userNote.local_attachments.HasItems())
            {
               // A single timestamp is used for all of this send's attachments, so they share one
               // remote folder: user id, "/", the timestamp in yyyy-MM-dd-HH-mm-ss-fff form,
               // "_uploadedFiles/", then the file name. A retry gets a new timestamp.
               var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-fff");
               var uploadCount = 0;
               var attachments = new List<string>();
               foreach (var local_attachment in userNote.local_attachments)
               {
                  var asset_name = local_attachment.GetCleanValue();
                  var result = await S3Utilities.Upload(asset_name, App.User._id + "/" + timestamp + "_uploadedFiles/" + asset_name);

                  // uploadCount is incremented for every result other than UPLOADED; any count
                  // above zero takes the failure path below.
                  switch (result.status)
                  {
                     case API.FileUploadStatus.UPLOADED:
                        attachments.Add(result.remote_url);
                        break;
                     default:
                        uploadCount++;
                        break;
                  }
               }
               // Something failed to upload
               if (uploadCount > 0)
               {
                  Device.BeginInvokeOnMainThread(() =>
                  {
                     if (userNote != null)
                     {
                        userNote.is_uploading = false;
                        userNote.is_failed_upload = true;
                     }
                     this.UpdateDisplay();

                     this.UpdateStatus("An error occurred uploading the attached media, please tap your message to try again.", UI.Red);
                     this.UpdateAttachmentLabel();
                  });
                  return;
               }
               else
               {
                  userNote.attachments = attachments;
               }
            }

            var response = userNote != null ? await App.Api.LogLocalNotification(userNote) : false;
            Device.BeginInvokeOnMainThread(() =>
            {
               if (userNote != null)
               {
                  userNote.is_uploading = false;
                  userNote.is_failed_upload = !response;
               }
               this.UpdateDisplay();
               this.UpdateAttachmentLabel();


               if (!response)
               {
                  this.UpdateStatus("An error occurred, please tap your message to try again.", UI.Red);
               }
               else
               {
                  string categoryReply = string.Empty;
                  // The confirmation text comes from the category currently shown in categoryLabel
                  // when the upload finishes, and is appended after "Message Sent! - ".
                  var notePayload = this.settings?.user_note_categories?.FirstOrDefault(x => x.title == this.categoryLabel.Text);
                  if (notePayload != null)
                  {
                     categoryReply = notePayload.user_note_message;
                  }
                  this.UpdateStatus(string.Format("Message Sent! - {0}", categoryReply), UI.Green);
               }
            });
         });
      }

      /// <summary>
      /// Replaces, rather than merges, the pending attachments with the picker's latest selection;
      /// the count bubble update is posted to the main thread.
      /// </summary>
      public void OnAttachMedia(List<string> photoFiles, string videoFile)
      {
         this.pendingPhotoAttachments = photoFiles;
         this.pendingVideoAttachment = videoFile;

         Device.BeginInvokeOnMainThread(() =>
         {
            this.UpdateAttachmentLabel();
         });
      }

      #endregion
   }

}
