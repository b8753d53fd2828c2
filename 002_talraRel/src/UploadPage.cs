/*
 * Shows the locally stored survey responses that are still waiting to upload, lets the user toggle
 * which ones to send, and runs the upload through S3Utilities while showing progress in each row.
 * Rows come from a DataTemplate that records every cell it builds in listCells. ItemAppearing maps
 * the visible cells into surveyViews, keyed by response, and the S3Utilities event handlers find
 * cells there to update checkmarks and progress. The handlers are attached on Appearing and
 * detached on Disappearing. Whether the Upload button is enabled is decided by ShouldEnableUpload,
 * which reads the connectivity flag and the responses snapshot from GatherResponses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Amazon.Runtime;
using Plugin.Connectivity;
using Plugin.Toasts;
using Xamarin.Forms;

using talraRel.Helpers;
using Survey;
using Survey.Helper;

namespace talraRel
{
	/// <summary>
	/// Derives from CustomPage, which supplies ShowPopup and the OnEnterForeground hook overridden
	/// below.
	/// </summary>
	public class UploadPage : CustomPage
	{
		const int MAX_IMAGE_UPLOAD_ERRORS = 1;
		const int MIN_IMAGE_UPLOAD_REQUIRED_TO_ALLOW_ERRORS = 5;

		CustomListView listView;
		ProgressBar progress;
		CustomButton uploadButton;
		CustomDivider divider;


        StackLayout recentUploadsLayout;
        StackLayout recentUploadsNoticeLayout;
        Dictionary<SurveyModel, View> recentUploadViews = new Dictionary<SurveyModel, View>();

        CustomLabel short_description;
        CustomLabel short_description_label;
        StackLayout short_description_view;

		/// <summary>
		/// Last connectivity result reported through Utilities.OnConnectivity. It starts false, so
		/// the Upload button stays disabled until SetUI or OnEnterForeground reports a connection.
		/// </summary>
		bool connectivity;


        /// <summary>
        /// Holds every cell the item template has built. On Android it is cleared whenever
        /// ItemsSource is reset, because the template builds fresh cells on the next binding.
        /// </summary>
        private List<UploadViewCell> listCells = new List<UploadViewCell> ();


        /// <summary>
        /// Maps each response to the cell currently showing it. ItemAppearing fills it and
        /// ItemDisappearing prunes it. Progress handlers reach cells only through this map, so a
        /// response scrolled out of view gets no row updates.
        /// </summary>
        private Dictionary<SurveyModel, UploadViewCell> surveyViews = new Dictionary<SurveyModel, UploadViewCell>();
		/// <summary>
		/// Snapshot from GatherResponses, holding only responses with show_for_upload. It is null
		/// when App.Responses is null, and ShouldEnableUpload then returns false.
		/// </summary>
		List<SurveyModel> responses;

		#region Temporary Layouts
		/// <summary>
		/// Shown in the list header instead of the instructions when nothing is left to upload.
		/// </summary>
		StackLayout empty;
		StackLayout no_connectivity;
		#endregion

		#region Restore Method
		/// <summary>
		/// Rebuilds the navigation stack as Home then Upload. On Android the Detail is replaced by
		/// a new NavigationPage rooted at HomePage; on other platforms the existing stack is popped
		/// to its root. Either way a new UploadPage is pushed, so its constructor gathers responses
		/// again.
		/// </summary>
		public static async Task RestorePage()
		{
			if (App.IsAndroid)
			{
				App.RootPage.Detail = new NavigationPage(new HomePage());
			}
			else
			{
				await App.RootPage.Detail.Navigation.PopToRootAsync(App.ShouldAnimate);
			}

			await App.RootPage.Detail.Navigation.PushAsync(new UploadPage(), App.ShouldAnimate);
		}
		#endregion

		#region Constructor
		public UploadPage()
		{
			listView = new CustomListView(null);
			progress = new ProgressBar();
			uploadButton = new CustomButton() { IsBanner = true };
            divider = new CustomDivider("AVAILABLE UPLOADS");

            recentUploadViews = new Dictionary<SurveyModel, View>();

            short_description = new CustomLabel(size: CustomLabel.Size.medium) { Text = "Toggle the assignments that you would like to upload to the 'On' state, then tap the 'Upload' button." };
            short_description_label = new CustomLabel(UI.Styles.LabelSurveyTitle) { Text = "Upload Assignments" };

			#region Temporary Layouts
			empty = new StackLayout
			{
				Spacing = 0,
				Children =
				{
					new ContentView
					{
						Padding = new Thickness(15, 20, 15, 20),
						Content = new CustomLabel(size: CustomLabel.Size.medium)
						{
							HorizontalOptions = LayoutOptions.CenterAndExpand,
							HorizontalTextAlignment = TextAlignment.Center,
							Text = "All of your assignments have been uploaded.",
						}
					},
					new BoxView {Style = UI.Styles.BorderH}
				}
			};
			no_connectivity = new StackLayout
			{
				IsVisible = false,
				Padding = 10,
				Children =
				{
					new CustomLabel(size:CustomLabel.Size.small) { Text = "The Upload button is disabled because you do not currently have an Internet connection. If you are trying to use WiFi, please check that you are properly authenticated with the network and try toggling WiFi off and then on again. Otherwise, please check that you have good signal and that Airplane mode is off."}
				}
			};
			#endregion

            #region Initialize
            Title = "Upload";
			Icon = "upload_to_cloud.png";

			// Initial snapshot for the constructor; SetUI replaces it each time the page appears.
			responses = GatherResponses();

			uploadButton = new CustomButton()
			{
				Text = "UPLOAD",
				IsEnabled = false,
				VerticalOptions = LayoutOptions.End,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsBanner = true
			};
			// The button is disabled before the confirmation alert, so a second tap cannot start
			// another dialog. On "No" the state is recomputed. After a confirmed upload, the
			// button state is left to Upload, OnUploadStarted and later SetUI calls.
			uploadButton.Command = new Command(
				async () =>
				{
					uploadButton.IsEnabled = false;
					var answer = await DisplayAlert("Upload?", "Are you sure you want to upload the selected assignments? Please make sure that you have plenty of battery and are in an area with good signal.", "Yes", "No");
					if (answer)
					{
						UI.Busy(this);
						await Upload();
						UI.NotBusy(this);
					}
					else
					{
						uploadButton.IsEnabled = ShouldEnableUpload();
					}
				}
			);

            // Finds the cell in listCells whose BindingContext equals the appearing response and
            // records it in surveyViews, replacing any earlier mapping. It then syncs the row: the
            // upload display is visible only while is_uploading. Responses that no longer have
            // show_for_upload hide the project display and show the completed display without
            // animation.
            listView.ItemAppearing += (sender, e) =>
            {
                if (e != null && e.Item != null)
                {
                    var response = (SurveyModel)e.Item;

                    if (response != null && listCells != null)
                    {
                        UploadViewCell visibleCell = null;

                        // The loop does not stop at the first match, so when several recorded
                        // cells share the response, the last one wins.
                        foreach (UploadViewCell cell in listCells)
                        {
                            if (cell != null && cell.BindingContext != null && cell.BindingContext.Equals(response))
                            {
                                visibleCell = cell;

                                if (surveyViews.ContainsKey(response))
                                {
                                    surveyViews[response] = cell;
                                }
                                else
                                {
                                    surveyViews.Add(response, cell);
                                }
                            }
                        }

                        if (visibleCell != null)
                        {
                            visibleCell.uploadCell.uploadDisplay.IsVisible = response.is_uploading;

                            if (response.is_uploading)
                            {
                                // Resets the display with a size of 0; OnResponseUploadStarted
                                // supplies the real sizeBytes when it fires.
                                visibleCell.uploadCell.uploadDisplay.setStartUpload(0);
                            }

                            if (!response.show_for_upload)
                            {
                                visibleCell.uploadCell.projectDisplay.IsVisible = false;
                                visibleCell.uploadCell.uploadFinishedDisplay.showCompletedDisplay(false);
                                return;
                            }

                            visibleCell.uploadCell.projectDisplay.IsVisible = true;
                        }
                    }
                }
            };

            // Drops the mapping when a row scrolls away, provided some recorded cell is bound to
            // that response, so upload events stop touching the off-screen cell.
            listView.ItemDisappearing += (sender, e) =>
            {
                if (e != null && e.Item != null)
                {
                    var response = (SurveyModel)e.Item;

                    if (response != null && listCells != null)
                    {
                        foreach (UploadViewCell cell in listCells)
                        {
                            if (cell != null && cell.BindingContext != null && cell.BindingContext.Equals(response) && surveyViews.ContainsKey(response))
                            {
                                surveyViews.Remove(response);
                            }
                        }
                    }
                }
            };

			// Each call builds a new UploadViewCell, binds it to the SurveyModel item itself and
			// wires the project display controls to model properties. The revision message label
			// is shown only as VisibilityConverter decides from revision_message. Nothing removes
			// cells from listCells except the Android clears.
			listView.ItemTemplate = new DataTemplate(() =>
			{
				var cell = new UploadViewCell();
				var uploadCell = (UploadCell)cell.View;
				uploadCell.projectDisplay.label.SetBinding(Label.TextProperty, new Binding("response_title"));
				// Binding the context to "." makes the item the cell's BindingContext, which the
				// Equals checks in ItemAppearing and ItemDisappearing depend on.
				cell.SetBinding(BindableObject.BindingContextProperty, ".");
				// Switch.IsToggled binds two-way by default, so flipping the switch writes
				// should_upload back, and ShouldEnableUpload reads that value.
				uploadCell.projectDisplay.toggle.SetBinding(Switch.IsToggledProperty, "should_upload");
                uploadCell.projectDisplay.dataCheck.SetBinding(Checkmark.CheckedProperty, "data_uploaded");
                uploadCell.projectDisplay.mediaCheck.SetBinding(Checkmark.CheckedProperty, "media_uploaded");
                uploadCell.projectDisplay.addressLabel.SetBinding(Label.TextProperty, "place.address");
                uploadCell.projectDisplay.startDateLabel.SetBinding(Label.TextProperty, "start_text");
                uploadCell.projectDisplay.uploadSizeLabel.SetBinding(Label.TextProperty, "upload_size_text");
                uploadCell.projectDisplay.uploadSizeLabel.SetBinding(Label.TextColorProperty, "upload_size_color");
                uploadCell.projectDisplay.revisionMessageLabel.SetBinding(Label.TextProperty, "revision_message");
                uploadCell.projectDisplay.revisionMessageLabel.SetBinding(IsVisibleProperty, "revision_message", converter: new talraRel.VisibilityConverter());

				#region Toggled Handler
				// Turning a switch on triggers a count of required unanswered questions. If any
				// remain, and the assignment is not a timed one whose time has expired, the switch
				// is turned back off and the user may open the assignment. Timed assignments whose
				// time has expired keep the switch on. Turning it off, or a row without a
				// SurveyModel, only recomputes the button.
				uploadCell.projectDisplay.toggle.Toggled += async (sender, e) =>
				{
					var response = cell.BindingContext as SurveyModel;

					if (e.Value && response != null)
                    {
                        response.WithRequiredAndUnansweredCount(async (required_and_unanswered) =>
                        {
                            if (required_and_unanswered > 0)
                            {
                                if (!(response.is_assignment_timed && response.assignment_in_progress_time_expired))
                                {
                                    // Changing IsToggled raises Toggled again with Value false,
                                    // which runs the else branch and recomputes the button.
                                    uploadCell.projectDisplay.toggle.IsToggled = false;
                                    var goNow = await DisplayAlert("Required Questions Remain", "This assignment has required questions that need to be answered before uploading.", "Open Assignment", "Later");
                                    if (goNow)
                                    {
                                        // Linear and non-linear assignments open in different
                                        // response pages.
                                        if (response.is_linear)
                                        {
                                            await this.Navigation.PushAsync(new ResponsePage_Linear(response), App.ShouldAnimate);
                                        }
                                        else
                                        {
                                            await this.Navigation.PushAsync(new ResponsePage(response), App.ShouldAnimate);
                                        }
                                    }
                                }
                            }

                            uploadButton.IsEnabled = ShouldEnableUpload();
                        });
                    }
					else
                    {
						uploadButton.IsEnabled = ShouldEnableUpload();
					}
				};

				#endregion
                listCells.Add(cell);
				return cell;
			});

			// Rows that are uploading, already uploaded (show_for_upload false) or linear get no
			// popup and lose their selection. Other rows open UploadInfoPopup, and the selection
			// is cleared only after the popup's Task completes, so the same row can be tapped
			// again.
			listView.ItemTapped += async (sender, e) =>
			{
				var selected = (sender as ListView).SelectedItem as SurveyModel;

				if (selected == null)
				{
					return;
				}

				if (selected.is_uploading || !selected.show_for_upload || selected.is_linear)
				{
					listView.SelectedItem = null;
					return;
				}

				var popup = new UploadInfoPopup(this, selected);
				ShowPopup(popup);

				await popup.Task;
				listView.SelectedItem = null;
			};

            short_description_view = new StackLayout { Spacing = 0, Children = { short_description_label, short_description }, Padding = new Thickness(15, 10, 15, 10) };

			#region Table Header

			// The header stacks the instructions, the divider and the empty notice; SetUI shows
			// either the instructions or the empty notice.
			listView.Header = new StackLayout { Spacing = 0, Children = { short_description_view, divider, empty } };

			#endregion

			#region Recent Uploads Footer Layout
            recentUploadsNoticeLayout = new StackLayout { Spacing = 0, Children = { new CustomLabel(UI.Styles.LabelSurveyTitle) { Text = "Looking for an uploaded assignment?" } } };

            recentUploadsLayout = new StackLayout
			{
                Spacing = 0,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Children =
				{
					new StackLayout
					{
						Spacing = 0,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						VerticalOptions = LayoutOptions.CenterAndExpand,
                        Padding = new Thickness(14, 18, 14, 24),
						Orientation = StackOrientation.Horizontal,
                        
						Children =
						{
							new StackLayout
							{
                                Spacing = 0,
								HorizontalOptions = LayoutOptions.FillAndExpand,
								VerticalOptions = LayoutOptions.CenterAndExpand,
								Children = { recentUploadsNoticeLayout, new CustomLabel(size: CustomLabel.Size.medium) { Text = "You may view the status of your uploaded assignments and even modify recently uploaded assignments from the Assignment History page." } }
							},
							new Image()
							{
                                Source = ImageSource.FromFile("disclosure.png"),
                                HeightRequest = 25,
                                WidthRequest = 25
							}
						}
					},
					new BoxView {Style = UI.Styles.BorderH}
				}
			};

			// Tapping anywhere in the footer opens NewHistoryPage.
			recentUploadsLayout.GestureRecognizers.Add(new TapGestureRecognizer()
			{
				Command = new Command(
					async () =>
					{
						await Navigation.PushAsync(new NewHistoryPage (), App.ShouldAnimate);
					}
				)
			});

			listView.Footer = recentUploadsLayout;

			#endregion

			#region Content

			// Adds 20 units of bottom padding on iOS iPhone X devices; a null DeviceInfo counts as
			// not an iPhone X.
			var padding = (App.IsIos && (App.DeviceInfo?.IsiPhoneX() ?? false)) ? new Thickness(0, 0, 0, 20) : new Thickness(0);

			Content = new StackLayout
			{
				Padding = padding,
				Spacing = 0,
				Children =
				{
					no_connectivity,
					listView,
					uploadButton,
				}
			};

			#endregion

			#endregion

			#region Event Handlers

			// SetUI rebinds the list and starts the connectivity check before the upload listeners
			// are attached.
			Appearing += (sender, e) => {
				SetUI();
                UpdateRecentUploads();
				enableUploadListeners();
			};

			// Detaches the upload listeners and unbinds the list. On Android it also empties both
			// cell maps, because new cells are built on the next SetUI.
			Disappearing += (sender, e) => {
				disableUploadListeners();

                listView.ItemsSource = null;
                if (App.IsAndroid) {
                    surveyViews?.Clear();
                    listCells?.Clear();
                }
			};
            #endregion
            // Connectivity changes are posted to the main thread, and only non-Android platforms
            // rerun SetUI on them.
            CrossConnectivity.Current.ConnectivityChanged += (sender, e) => Device.BeginInvokeOnMainThread(() =>
            {
                if (!App.IsAndroid)
                       SetUI();
            });

        }
		#endregion

		#region Upload Methods
		/// <summary>
		/// Adds one subscription per static S3Utilities event. It must stay paired with
		/// disableUploadListeners; a second enable without a disable would run each handler twice
		/// per event.
		/// </summary>
		void enableUploadListeners()
		{
			S3Utilities.OnResponseUploadProgress += OnResponseUploadProgress;
			S3Utilities.OnTotalUploadProgress += OnTotalUploadProgress;
			S3Utilities.OnUploadStarted += OnUploadStarted;
			S3Utilities.OnUploadCompleted += OnUploadCompleted;
			S3Utilities.OnResponseUploadStarted += OnResponseUploadStarted;
			S3Utilities.OnResponseInfoUploadedSuccess += OnResponseInfoUploadedSuccess;
			S3Utilities.OnResponseInfoUploadedFailed += OnResponseInfoUploadedFailed;
			S3Utilities.OnResponseMediaUploaded += OnResponseMediaUploaded;
		}
		void disableUploadListeners()
		{
			S3Utilities.OnResponseUploadProgress -= OnResponseUploadProgress;
			S3Utilities.OnTotalUploadProgress -= OnTotalUploadProgress;
			S3Utilities.OnUploadStarted -= OnUploadStarted;
			S3Utilities.OnUploadCompleted -= OnUploadCompleted;
			S3Utilities.OnResponseUploadStarted -= OnResponseUploadStarted;
			S3Utilities.OnResponseInfoUploadedSuccess -= OnResponseInfoUploadedSuccess;
			S3Utilities.OnResponseInfoUploadedFailed -= OnResponseInfoUploadedFailed;
			S3Utilities.OnResponseMediaUploaded -= OnResponseMediaUploaded;
		}

        /// <summary>
        /// Checks connectivity through App.Api first; offline, it disables the button, shows the
        /// notice and stops. If no upload is running, it uploads the responses that are toggled on
        /// and still pending from a fresh GatherResponses. If an upload is already running, it only
        /// shows an alert.
        /// </summary>
        private async Task Upload()
        {
            if (!(await App.Api.IsConnected()))
            {
                uploadButton.IsEnabled = false;
                no_connectivity.IsVisible = true;
                return;
            }

            if (!App.UploadInProgress)
            {
                var responsesToUpload = GatherResponses().Where(x => x.should_upload && x.show_for_upload).ToList();

                // The total only counts as large above 20,000,000 bytes and when not on WiFi.
                // Example: 25,000,000 bytes on cellular prompts the user, and the same amount on
                // WiFi uploads straight away.
                var totalUploadSize = responsesToUpload.Sum(x => x.response_size_bytes);
                var is_large_upload = totalUploadSize > 20000000;
                if (is_large_upload)
                {
                    is_large_upload = !(await App.Api.IsConnectedWifi());
                }

                if (is_large_upload)
                {
                    var continueUpload = await Compare.DisplayAlert(
                        this,
                        "Large Upload",
                        "The total size of the responses you are about to upload is larger than 20MB and you are not connected to a WiFi network.\n\nYou may want to consider waiting until you are on a WiFi network before uploading these projects so that cellular data is preserved.\n\nWould you like to continue the upload?",
                        "Continue Upload",
                        "Cancel");

                    // On cancel the button is recomputed, since the command handler disabled it.
                    if (!continueUpload)
                    {
                        uploadButton.IsEnabled = ShouldEnableUpload();
                        return;
                    }
                }

                // The timing callback passes its ms value to GAHelper under "UploadPage"/"Upload";
                // a null GAHelper skips reporting.
                using (new TimeTrackingHelper((ms) => {
                    App.GAHelper?.TrackTiming("UploadPage", ms, "Upload");
                }, trackedName: "UploadPage.Upload"))
                {
                    // Uploads all media of the selected responses and tags the call as coming from
                    // the upload page.
                    await S3Utilities.UploadResponses(responsesToUpload, S3Utilities.MediaUploadRule.ALL, false, uploadMethod: S3Utilities.UploadMethod.upload_page);
                }
            }
            else
            {
                await Compare.DisplayAlert(this, "Upload In Progress ", "Upload is already in progress via background service. Your completed assignments will upload automatically. You can visit Upload tab later and check.", "Ok");
            }
        }
		#endregion

		#region Misc
		/// <summary>
		/// Disables the button first, so it stays off until the connectivity callback decides. It
		/// then refreshes the snapshot; if the snapshot is null, nothing else runs and the button
		/// stays disabled. The empty notice shows when no response has show_for_upload, which for
		/// this already filtered list means an empty list.
		/// </summary>
		void SetUI()
		{
			uploadButton.IsEnabled = false;

			no_connectivity.IsVisible = false;

            responses = GatherResponses();

			if (responses != null)
			{
				UI.Busy(this);

                empty.IsVisible = !responses.Where(x => x.show_for_upload).Any();

                short_description_view.IsVisible = !empty.IsVisible;
                
				// On Android the list is unbound and both maps cleared before rebinding, so the
				// template builds fresh cells and no stale mappings remain.
				if (App.IsAndroid)
				{
				    listView.ItemsSource = null;
				    surveyViews?.Clear();
				    listCells?.Clear();
				}

				listView.ItemsSource = responses;

				SetDividerLabels();

				UI.NotBusy(this);

				// The first callback runs when connected and the second when not; both store the
				// flag before ShouldEnableUpload reads it.
				Utilities.OnConnectivity(() =>
				{
					connectivity = true;

					uploadButton.IsEnabled = ShouldEnableUpload();

					no_connectivity.IsVisible = !connectivity;
				}, () =>
				{
					connectivity = false;

					uploadButton.IsEnabled = ShouldEnableUpload();

					no_connectivity.IsVisible = !connectivity;
				});

                // Android only: forces a layout pass after the list and visibility changes.
                if (App.IsAndroid)
                {
                    this.ForceLayout();
                }
            }
		}

		/// <summary>
		/// Returns true only when no foreground or background upload is running, the page last saw
		/// a connection, and at least one response is toggled on, not uploading and still pending.
		/// Example: a single toggled response that is already uploading gives false.
		/// </summary>
		bool ShouldEnableUpload()
		{
			if (App.UploadInProgress == false && App.IsBackgroundUploadInProgress == false && connectivity && responses != null)
			{
				return (responses.Where(x => x.should_upload && !x.is_uploading && x.show_for_upload)).HasItems();
			}
			return false;
		}

		void SetShortDescriptionLabel(int count)
		{
		}

		/// <summary>
		/// Counts pending responses from App.Responses rather than the local snapshot; with 4
		/// pending the divider reads "AVAILABLE UPLOADS (4)".
		/// </summary>
		void SetDividerLabels(bool ignoreRecent = false)
		{
			int divCount = 0;

			if (App.Responses != null)
			{
                divCount = (App.Responses?.responses).AsNotNull().Count(x => x.show_for_upload);
			}
			if (divider != null)
			{
			    divider.Text = $"AVAILABLE UPLOADS ({divCount})";
			}
		}
		#endregion

		#region App Lifecycle Handling
		/// <summary>
		/// Returning to the foreground rechecks connectivity the same way the end of SetUI does,
		/// without reloading the list.
		/// </summary>
		protected override void OnEnterForeground(App sender)
		{
			uploadButton.IsEnabled = false;
			Utilities.OnConnectivity(() =>
			{
				connectivity = true;
				uploadButton.IsEnabled = ShouldEnableUpload();
				no_connectivity.IsVisible = !connectivity;
			}, () =>
			{
				connectivity = false;
				uploadButton.IsEnabled = ShouldEnableUpload();
				no_connectivity.IsVisible = !connectivity;
			});
		}
		#endregion

		#region Upload Progress Helper
		/// <summary>
		/// Returns the cell currently mapped for the model, or null when the model is null or has
		/// no visible row; every caller skips its update on null.
		/// </summary>
		UploadViewCell GetSurveyView(Model model)
		{
			SurveyModel survey = model as SurveyModel;

			if (model == null || !surveyViews.ContainsKey(survey))
			{
				return null;
			}

			return surveyViews[survey];
		}

		#endregion
		#region Upload Status Handlers
		/// <summary>
		/// Updates are posted with Device.BeginInvokeOnMainThread, so UI changes run on the main
		/// thread whatever thread raised the event.
		/// </summary>
		public void OnResponseUploadProgress(SurveyModel response, StreamTransferProgressArgs progress)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				var cell = GetSurveyView(response);
				if (cell != null)
				{
					cell.uploadCell.uploadDisplay.setProgress(progress);
				}
			});
		}

		/// <summary>
		/// PercentDone runs 0 to 100 and is scaled to the 0–1 range of the progress bar; 45 becomes
		/// 0.45. iOS animates over 250 ms, while Android sets the value directly.
		/// </summary>
		public void OnTotalUploadProgress(StreamTransferProgressArgs progress)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				if (App.IsAndroid)
				{
					this.progress.Progress = Convert.ToDouble(progress.PercentDone) / 100;
				}
				else
				{
					this.progress.ProgressTo(Convert.ToDouble(progress.PercentDone) / 100, 250, Easing.Linear);
				}
			});
		}

		/// <summary>
		/// Disables the button and the switch on every recorded cell, so the selection cannot
		/// change during the upload; UpdateSurveyViews turns the switches back on afterwards.
		/// </summary>
		public void OnUploadStarted(List<SurveyModel> responses)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				uploadButton.IsEnabled = false;
                if (listCells != null)
                {
                    foreach (UploadViewCell cell in listCells)
                    {
                        if (cell != null)
                            cell.uploadCell.projectDisplay.toggle.IsEnabled = false;
                    }
                }
			});

		}

		/// <summary>
		/// The cell is looked up before posting, unlike OnResponseUploadProgress, which looks it up
		/// inside the posted action.
		/// </summary>
		public void OnResponseUploadStarted(SurveyModel response, long sizeBytes)
		{
			var cell = GetSurveyView(response);
			if (cell != null)
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					cell.uploadCell.uploadDisplay.setStartUpload(sizeBytes);
				});
			}
		}

        public void OnResponseInfoUploadedSuccess(SurveyModel response)
        {
            if(response != null) {
                var cell = GetSurveyView(response);
                if(cell != null) {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // A checked data mark means the response info reached the server.
                        cell.uploadCell.projectDisplay.dataCheck.isChecked = true;
                    });
                }
            }
        }

		public void OnResponseInfoUploadedFailed(SurveyModel survey)
		{
			var cell = GetSurveyView(survey);
			if (cell != null)
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					cell.uploadCell.projectDisplay.dataCheck.isChecked = false;
				});
			}
		}

		/// <summary>
		/// Sets the media checkmark from media_uploaded. A response that no longer has
		/// show_for_upload is treated as finished: the progress animates to completion, the project
		/// display hides and the completed display shows with animation.
		/// </summary>
		public void OnResponseMediaUploaded(SurveyModel response)
		{
			var cell = GetSurveyView(response);
			if (cell != null)
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					// On Android, cells already detached from their parent are skipped.
					if (App.IsAndroid && (cell.Parent == null || cell.uploadCell?.Parent == null)) { return; }

					cell.uploadCell.projectDisplay.mediaCheck.isChecked = response.media_uploaded;

					if (!response.show_for_upload)
					{
						cell.uploadCell.uploadDisplay.animateToCompleted();
						cell.uploadCell.projectDisplay.IsVisible = false;
						cell.uploadCell.uploadFinishedDisplay.showCompletedDisplay(true);
					}
				});
			}
		}
        #endregion
        #region Recent Uploads Handling
        void UpdateRecentUploads()
        {
            _ = App.Responses;
        }
		/// <summary>
		/// After an upload, resets each mapped row that is still pending: its switch is turned back
		/// on and set off, and its progress is hidden. Setting the switch off raises Toggled, which
		/// recomputes the button.
		/// </summary>
		void UpdateSurveyViews()
		{
			if (responses == null) { return; }

            responses.ForEach(response =>
			{
				var cell = GetSurveyView(response);
				if (cell != null && response.show_for_upload)
				{
					cell.uploadCell.projectDisplay.toggle.IsEnabled = true;
					cell.uploadCell.uploadDisplay.IsVisible = false;
					cell.uploadCell.projectDisplay.toggle.IsToggled = false;
				}
			});
		}
        #endregion
        #region On Upload Completed Handler
        /// <summary>
        /// Resets RecentProjectUploadCount, fills the progress bar and resets pending rows, then
        /// builds a summary. A result counts as a success when its SurveyModel no longer has
        /// show_for_upload. Example: 5 results with 3 no longer pending gives "3 of 5" and error 2.
        /// </summary>
        public void OnUploadCompleted(List<ModelSummary> results, int fullyUploaded)
		{
            Settings.RecentProjectUploadCount = 0; // Reset count to 0
			int successes = 0;
			int error = 0;
			int total;

			Device.BeginInvokeOnMainThread(() =>
			{
			    if (App.IsAndroid) {
				    this.progress.Progress = 1;
			    }
			    else {
				    this.progress.ProgressTo(100, 250, Easing.Linear);
			    }

                UpdateSurveyViews();
            });

			StringBuilder msg = new StringBuilder("\n");

			successes = 0;

			total = results.AsNotNull().Count();

			foreach (ModelSummary result in results.AsNotNull())
			{
				var response = result.source as SurveyModel;
				if (response != null && !response.show_for_upload)
				{
					successes++;
				}
			}

			// Sums the missing counts across results; results with 2 and 3 missing files give
			// totalMissingFiles 5.
			var missingFileModels = results.AsNotNull().Where(result => result.missing_file_count > 0).ToList();
			int totalMissingFiles = 0;
			missingFileModels.ForEach(result => totalMissingFiles += result.missing_file_count);

			error = total - successes;

			msg.AppendFormat("\n{0} of {1} Assignments Uploaded Successfully", successes, total);

			if (error > 0)
			{
				// With failures but no missing files, generic connectivity advice is added;
				// otherwise one line per response that is missing files is added.
				if (missingFileModels.Count == 0)
				{
					//We're not missing any files but didn't succeed at uploading at least one project.
					msg.Append($"\n\nPlease make sure you have decent network connectivity and then try again. If this issue persists, please contact support.");
				}
				foreach (var result in missingFileModels)
				{
					var response = result.source as SurveyModel;

					if (response != null)
					{
						msg.AppendFormat("\n\n{0} is missing {1} file(s).", response.response_title, result.missing_file_count);
					}
				}
			}
			else
			{
				// Everything succeeded, but the missing media is still reported with its total
				// count.
				if (totalMissingFiles > 0)
				{
					msg.AppendFormat("\n\nSome ({0}) of your videos or images were missing. A Northwind Research representive may contact you about this missing media.", totalMissingFiles);
				}
			}


            // The message is complete before this action is posted. The Error alert takes
            // precedence over Missing Files, and the progress bar returns to 0 afterwards.
            Device.BeginInvokeOnMainThread(async () =>
            {
                SetDividerLabels(ignoreRecent: true);

                if (error > 0)
                {
                    await Compare.DisplayAlert(this, "Error", msg.ToString(), "OK");
                }
                else if (totalMissingFiles > 0)
                {
                    await Compare.DisplayAlert(this, "Missing Files", msg.ToString(), "OK");
                }

                if (App.IsAndroid)
                {
                    this.progress.Progress = 0;
                }
                else
                {
                    await this.progress.ProgressTo(0, 250, Easing.Linear);
                }

                // Only responses that finished uploading and have a place are offered as
                // favorites, and only when EnableFavoriteStores is set.
                var places = results.AsNotNull()
                    .Where(r => (r.source as SurveyModel) != null && !(r.source as SurveyModel).show_for_upload && (r.source as SurveyModel).place != null)
                    .Select(p => (p.source as SurveyModel).place)
                    .ToList();

                if (places.HasItems() && Settings.EnableFavoriteStores)
                {
                    await ShowFavoritePlacesAlert(places);
                }
            });
		    Log.Write("UploadPage.OnUploadCompleted()-> Upload End");
    	}

        /// <summary>
        /// Removes duplicate places by _id, then drops places already in the stored favorites list.
        /// One remaining place with a valid name and id gets a yes/no alert; on yes, the API call
        /// is followed by a success or error toast, and local favorites are updated on success.
        /// Several places open AddFavoritePlacesPopup; none does nothing.
        /// </summary>
        private async Task ShowFavoritePlacesAlert(List<PlaceModel> uploadedPlaces)
        {
            uploadedPlaces = uploadedPlaces.DistinctBy(p => p._id).ToList();
            //Refine list of places. Remove ones that are already favorites.
            var favPlaceList = await Model.Load<FavoritePlaceListModel>();
            if(favPlaceList != null && favPlaceList.places.HasItems())
            {
                var place_ids = favPlaceList.places.Select(x => x.place_id);
                uploadedPlaces.RemoveAll(x => place_ids.Contains(x._id));
            }

            if(uploadedPlaces.Count == 1) //Single Alert
            {
                var place = uploadedPlaces.FirstOrDefault();
                if (place != null && place.location_name.IsValid() && place._id.IsValid())
                {
                    var result = await DisplayAlert("Favorites", $"Do you want to add \"{place.location_name}\" to your favorite stores?", "Yes", "No");
                    if (result)
                    {
                        var fav = new FavoritePlaceModel()
                        {
                            place_id = place._id,
                            user_id = App.User?._id,
                            reason = FavoritePlaceReason.user_selected,
                            is_favorite = true
                        };
                        var success = await App.Api.AddFavoritePlace(fav);
                        IToastNotificator notif = DependencyService.Get<IToastNotificator>();
                        if (success)
                        {
                            await notif.Notify(ToastNotificationType.Success, "Favorite Places", $"{place.location_name} has been added to your favorite places.", TimeSpan.FromSeconds(8), null, true);
                            place.is_user_favorite = true;
                            await FavoritePlaceModel.UpdateLocalFavorites(new List<PlaceModel> { place });
                            await FavoritePlaceModel.UpdateFavoritePlace(place._id, place.is_user_favorite);
                        }
                        else
                        {
                            await notif.Notify(ToastNotificationType.Error, "Favorite Places", $"Could not add store to your favorite places.", TimeSpan.FromSeconds(8), null, true);
                        }
                    }
                }
            }
            else if (uploadedPlaces.Count > 1) // From Upload Popup
            {
                var popup = new AddFavoritePlacesPopup(this, uploadedPlaces);
                ShowPopup(popup);

                await popup.Task;
            }
        }

		/// <summary>
		/// Returns a new list of App.Responses entries that have show_for_upload, or null when
		/// App.Responses or its responses list is null.
		/// </summary>
		public List<SurveyModel> GatherResponses()
        {
            var responseListModel = App.Responses;

            if (responseListModel == null)
            {
                return null;
            }

            var responses = responseListModel.responses;

            return responses?.Where(x => x.show_for_upload)?.ToList();
        }

		/// <summary>
		/// Unbinds on Android, clears the cell map and rebinds to a fresh snapshot. It re-enables
		/// switches on recorded cells and refreshes geofencing from App.Surveys' nearby places. It
		/// then runs SetUI, which rebinds again and rechecks connectivity, and finally clears the
		/// busy indicator.
		/// </summary>
		public void DeleteResponseRequested(SurveyModel response)
		{
			if (App.IsAndroid) {
				listView.ItemsSource = null;
				listCells?.Clear ();
			}

			surveyViews.Clear ();
			// reconfigure upload page
			responses = GatherResponses();

			listView.ItemsSource = responses;

            foreach (UploadViewCell cell in listCells)
            {
                if (cell != null)
                    cell.uploadCell.projectDisplay.toggle.IsEnabled = true;
            }

			if (App.Surveys != null)
			{
				App.DeviceInfo?.SetGeofencing(App.Surveys.nearby_places);
			}

			SetUI();

			UI.NotBusy(this);
		}
		#endregion
	}
}
