/*
 * The abstract base for tab pages stacks a shared notification banner, the derived page's
 * `tabContent` and a hidden work-request button. It reacts to app-wide events for survey
 * refreshes, uploads and response restores, subscribing to them on Appearing and removing them on
 * Disappearing. On appearing it checks the app version and may show an OS notice, then for
 * logged-in users runs a geolocation check that ends in `OnLoggedIn`. `OnLoggedIn` loads responses
 * and surveys, picks which banner to show and runs periodic housekeeping. `Disable` and `Enable`
 * toggle `IsRefreshing` so refreshes don't overlap, and derived pages supply `OnSurveysUpdated` to
 * redraw.
 */
using Xamarin.Forms;
using PCLStorage;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Plugin.Toasts;

using Survey.Helper;
using talraRel.Helpers;

namespace talraRel
{
	public abstract class TabPage : CustomPage
	{
		#region Constants

		/// <summary>
		/// Minimum gap between archive cleanups in `CheckArchiveClear`. After a clear at 09:00, the
		/// next one can run only after 09:00 the following day.
		/// </summary>
		public static readonly TimeSpan ARCHIVE_CLEAR_SPAN = TimeSpan.FromHours (24);

		#endregion

		#region Fields

		/// <summary>
		/// A single banner is shared by every notification type. `Show` swaps which settings object
		/// it displays, and the code compares `TargetContent` against the fields below by reference
		/// to tell which message is up.
		/// </summary>
		private NotificationView notificationView = new NotificationView
		{
			isCancelable = false
		};

		/// <summary>
		/// `OnSurveysRefreshed` recognizes this object through `TargetContent` to decide whether to
		/// hide the banner before redrawing.
		/// </summary>
		private NotificationViewSettings notificationActivity = new NotificationViewSettings
		{
			Text = "Downloading Projects",
			ShowActivity = true
		};

		/// <summary>
		/// Reused for both live upload progress and the uploads-completed message.
		/// `ShowUploadingProjects` and `ShowUploadsCompleted` rewrite its `Text` and `ShowProgress`
		/// each time.
		/// </summary>
		private NotificationViewSettings notificationProgress = new NotificationViewSettings
		{
			Text = "Uploading Projects"
		};
		private NotificationViewSettings notificationNewAssignments = new NotificationViewSettings
		{
			Text = "New Assignments Available",
			SubText = "Click to Refresh"
		};
		private NotificationViewSettings notificationRevisionDownloading = new NotificationViewSettings
		{
			Text = "A recent assignment is being downloaded..."
		};

		/// <summary>
		/// `OnResponseRestoreEnded` rewrites `Text` on every restore, depending on whether the
		/// assignment was admin-requested.
		/// </summary>
		private NotificationViewSettings notificationRevisionDownloaded = new NotificationViewSettings
		{
			Text = "A recent assignment has been re-downloaded.",
			SubText = "Tap here to view it now."
		};
		/// <summary>
		/// Starts hidden. `GetProjectsList` shows it once the recurrence span has passed, and its
		/// command hides it again after a request.
		/// </summary>
		private CustomButton workTodayButton = new CustomButton
		{
			Style = UI.Styles.ButtonLargeText,
			Text = "I Want to Work Today",
			VerticalOptions = LayoutOptions.End,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			IsBanner = true,
			IsVisible = false
		};
		#endregion

		#region Properties

		protected StackLayout tabContent;

		// flag to prevent refresh from getting multiple requests of same type
		protected bool IsRefreshing;

		// flag to prevent calling login-only processes before a user is logged in
		private bool _isLoggedIn;
		/// <summary>
		/// Set to true only in `OnLoggedIn` and never reset here. `OnNewPageRequest` checks it so
		/// page restores wait until login processing has run.
		/// </summary>
		protected bool IsLoggedIn
		{
			get
			{
				return _isLoggedIn;
			}
		}

		public ToolbarItem chatIcon;
		static bool sActiveRefreshRequiredPrompt = false;

		/// <summary>
		/// Resolved once per page through the dependency service and used for all success and error
		/// toasts.
		/// </summary>
		readonly IToastNotificator notificator = DependencyService.Get<IToastNotificator>();

		#endregion

		#region Constructors

		public TabPage () : base ()
		{
			// Taps are ignored while a refresh or upload runs. Off Android the banner is shown and
			// hidden around `DoRefresh`, because `DoRefresh` only shows it itself on Android or
			// when forced.
			var refreshIcon = new ToolbarItem ("Refresh", "reload.png", async () =>
				{
					if (!IsRefreshing && !App.UploadInProgress)
					{
						if (!App.IsAndroid)
						{
							Device.BeginInvokeOnMainThread (() =>
								{
									notificationView.Show (notificationActivity);
								});
						}

						await DoRefresh ();

						if (!App.IsAndroid)
						{
							Device.BeginInvokeOnMainThread (() =>
								{
									notificationView.Hide ();
								});
						}
					}
				});
			this.ToolbarItems.Add (refreshIcon);

			// when a progress container finished hiding update UI as needed
			notificationView.OnHidden += async (NotificationView view, NotificationViewSettings content) =>
			{
				// Runs after the banner finishes hiding. If a refresh is still running, the
				// downloading state is shown again. Otherwise, when no new assignments are
				// pending, a non-zero stored upload count is shown next.
				if (App.SurveyRefreshInProgress)
				{
					Disable ();
					ShowProjectsDownloading ();
				} else if (!App.NewAssignmentsAvailable || App.SurveyRefreshInProgress)
				{
					if (Settings.RecentProjectUploadCount > 0)
					{
						ShowUploadsCompleted (Settings.RecentProjectUploadCount);
					} else if (App.NewProjectsListAvailable)
					{
						await ShowNewProjectListAvailable ();
					}
				}
			};


			this.workTodayButton.Command = new Command(async () =>
			{
				// Disabled during the request to stop repeated taps, then hidden whatever the
				// outcome; `GetProjectsList` decides when it reappears.
				workTodayButton.IsEnabled = false;
				var result = await App.Api.WorkTodayRequest();
				workTodayButton.IsEnabled = true;
				workTodayButton.IsVisible = false;
				if (result != null && result.success)
				{
					notificator.Notify(ToastNotificationType.Success, "Success", result.message, System.TimeSpan.FromSeconds(6));
				} else
				{
					notificator.Notify(ToastNotificationType.Error, "Error", "Could not request work, please try again.", System.TimeSpan.FromSeconds(6));
				}

				// A null result is recorded as "failed", the same as an unsuccessful one.
				TrackingHelper.TrackEvent("WorkToday", "Request", result != null && result.success ? "success" : "failed", null);

				// With no active offers or request clusters, the user goes to route creation.
				// Otherwise the request time is stored, which `GetProjectsList` uses to keep the
				// button hidden. A null `App.Surveys` also takes the storing branch.
				if (App.Surveys != null && !App.Surveys.ActiveOffers.HasItems() && !App.Surveys.ActiveRequestClusters.HasItems())
				{
					await this.Navigation.PushAsync(new RouteCreationPage());
				} else
				{
					Settings.WorkRequestedTime = DateTime.UtcNow;
				}
			});

			// Derived pages fill this area, which sits between the banner and the work button.
			tabContent = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			// create and show the page
			Content = new StackLayout
			{
				StyleId = "TabPage.Content",
				Spacing = 0,
				Children =
				{
					notificationView,
					tabContent,
					workTodayButton
				}
			};

			// Each subscription here is removed one for one in Disappearing. This keeps off-screen
			// pages from reacting and stops handlers being added twice when the page reappears.
			// The Android-only events follow the same platform check in both places.
			Appearing += async (object sender, EventArgs e) =>
			{
				GeoRequiredPage.OnGeoEnabled += OnLoggedIn;

				API.OnSurveysRefreshed += OnSurveysRefreshed;
				API.OnSurveysChanged += OnSurveysUpdated;
				if (App.IsAndroid)
				{
					API.OnPostLoginSuccessAsync += OnLoggedIn;
					API.OnSurveysRefreshedStarted += OnSurveysRefreshedStarted;
				}
				ResponseListModel.OnPlaceStarted += OnSurveysUpdated;

				S3Utilities.OnUploadCompleted += OnUploadCompleted;
				S3Utilities.OnTotalUploadProgress += OnTotalUploadProgress;

				ResponseListModel.OnResponseRestoreStarted += OnResponseRestoreStarted;
				ResponseListModel.OnResponseRestoreEnded += OnResponseRestoreEnded;

				App.OnNewPageRequest += OnNewPageRequest;

				// check if the app version is defunct
				if (await IsAppVersionDefunct ())
				{
					// A defunct version blocks the app with a modal. Only if it isn't defunct is
					// the deprecation notice considered, and only if neither applies is the
					// Android OS notice tried.
					await Navigation.PushModalAsync (new DefunctPage (), App.ShouldAnimate);
				} else if (await IsAppVersionDepreciated ())
				{
					await ShowDepreciatedNotice ();
				} else if (App.IsAndroid && !string.IsNullOrEmpty (App.DeviceOsVersion) && !Settings.AndroidVersionNoticeShown && App.User != null && App.User.IsLoggedIn ())
				{
					try
					{
						// `TryParse` leaves the version null on unparsable input, so the notice is
						// skipped. A version such as 4.2.2 compares below 4.3 and shows it. The
						// shown flag is set only after the popup's task completes, and any
						// exception is swallowed.
						Version deviceVersion = null;
						Version.TryParse (App.DeviceOsVersion, out deviceVersion);
						if (deviceVersion != null && deviceVersion.CompareTo (new Version (4, 3)) < 0)
						{
							OSVersionNoticePopup notice = new OSVersionNoticePopup (this, "4.3");
							ShowPopup (notice);
							await notice.Task;

							Settings.AndroidVersionNoticeShown = true;
						}
					} catch {}
				}

				// if we are logged in and geo is off, trigger geo check
				if (App.User != null && App.User.IsLoggedIn ())
				{
					// Either pushes `GeoRequiredPage` or goes straight to `OnLoggedIn`.
					// `GeoRequiredPage` later raises `OnGeoEnabled`, which this page also routes
					// to `OnLoggedIn`.
					await PerformGeoCheck ();
				}

				if (App.IsAndroid && App.Instance != null)
				{
					App.Instance.CheckPageRestore ();
				}
			};

			Disappearing += (object sender, EventArgs e) =>
			{
				GeoRequiredPage.OnGeoEnabled -= OnLoggedIn;

				API.OnSurveysRefreshed -= OnSurveysRefreshed;
				API.OnSurveysChanged -= OnSurveysUpdated;
				if (App.IsAndroid)
				{
					API.OnPostLoginSuccessAsync -= OnLoggedIn;
					API.OnSurveysRefreshedStarted -= OnSurveysRefreshedStarted;
				}
				ResponseListModel.OnPlaceStarted -= OnSurveysUpdated;

				S3Utilities.OnUploadCompleted -= OnUploadCompleted;
				S3Utilities.OnTotalUploadProgress -= OnTotalUploadProgress;

				ResponseListModel.OnResponseRestoreStarted -= OnResponseRestoreStarted;
				ResponseListModel.OnResponseRestoreEnded -= OnResponseRestoreEnded;

				App.OnNewPageRequest -= OnNewPageRequest;
			};
		}

		protected async Task GetProjectsList()
		{
			var result = await App.Api.CheckProjectsListAvailable();

			// The button shows when the feature is enabled and more than the recurrence span has
			// passed since the last request; zero ticks means 24 hours. With the default, a
			// request 10 hours ago keeps it hidden and one 25 hours ago shows it. This runs even
			// when the API result is null.
			workTodayButton.IsVisible = Settings.WorkTodayEnabled && DateTime.UtcNow.Subtract(Settings.WorkRequestedTime) > (Settings.WorkTodayRecurrenceTicks == 0 ? new TimeSpan(24, 0, 0) : new TimeSpan((long)Settings.WorkTodayRecurrenceTicks));
			if (result != null && result.show_install_merch_message)
			{
				// The transition popup shows at most once per 24 hours. The time is stored before
				// showing, so a second call made while the popup is open won't show another.
				if (DateTime.UtcNow.Subtract(Settings.MerchTransitionShownTime).TotalHours > 24)
				{
					Settings.MerchTransitionShownTime = DateTime.UtcNow;
					MerchTransitionPopup transition = new MerchTransitionPopup(this);
					this.ShowPopup(transition);
					var t = await transition.Task;
				}
			}
		}

		protected void OnNewPageRequest()
		{
			// Marshalled to the main thread because the request can arrive from a background
			// event. It acts only after login, with no refresh running and a pending `SurveyPage`
			// request. A survey missing from the list reruns `OnLoggedIn`, which forces a refresh;
			// otherwise the page is restored directly.
			Device.BeginInvokeOnMainThread (async () =>
				{
					if (!App.SurveyRefreshInProgress && IsLoggedIn && IsRestoreSurveyPageNeeded ())
					{
						if (IsForceRestoreSurveyPageNeeded ())
						{
							await OnLoggedIn ();
						} else
						{
							App.Instance?.CheckPageRestore ();
						}
					}
				});
		}

		protected override void OnAssignmentNotification(string pushMsg)
		{
			base.OnAssignmentNotification(pushMsg);
		}

		#endregion

		#region Helper Methods

		/// <summary>
		/// When geolocation is off, Android pushes `GeoRequiredPage` only if the top page has no
		/// modal open, so modals don't stack; iOS always pushes. With geolocation on, or `App.Geo`
		/// null, login processing continues.
		/// </summary>
		public async Task PerformGeoCheck()
		{
			if (App.Geo != null && !App.Geo.IsGeolocationEnabled)
			{
				var lastPage = this.Navigation.NavigationStack?.LastOrDefault();
				if (App.IsIos || !(lastPage != null && lastPage.Navigation.ModalStack.Count > 0))
				{
					await this.Navigation.PushModalAsync (new GeoRequiredPage (), App.ShouldAnimate);
				}
			} else
			{
				await this.OnLoggedIn ();
			}
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Called after surveys load, change or a place starts, so the derived page can redraw from
		/// `App.Surveys`.
		/// </summary>
		protected abstract void OnSurveysUpdated();

		/// <summary>
		/// On the first Android refresh a scanner test runs, and the scanner is marked initialized
		/// only when the test reports it operational. The downloading banner is shown only if the
		/// refresh is still in progress by the time the main thread runs.
		/// </summary>
		public async void OnSurveysRefreshedStarted()
		{
			if (App.IsAndroid && !Settings.ScannerInitialized)
			{
				var testScanResult = await (App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>()).ScanTest();
				if (testScanResult.isOperational)
				{
					Settings.ScannerInitialized = true;
				}
			}

			Device.BeginInvokeOnMainThread(() =>
				{
					if (App.SurveyRefreshInProgress)
					{
						Disable();
						ShowProjectsDownloading();
					}
				});
		}

		public void OnSurveysRefreshed (SurveyListModel surveys)
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				// send command to hide the downloading display
				if (notificationView.TargetContent != null && notificationView.TargetContent.Equals(notificationActivity))
				{
					// the post-update refresh UI handling will happen in the hidden callback (activated by animation)
					notificationView.Hide(content => OnSurveysUpdated());
				} else
				{
					OnSurveysUpdated();
				}

				if (App.PageRequest?.pageType == typeof(SurveyPage)) {
					App.Instance?.CheckPageRestore();
				}

				Enable();
			});
		}

		/// <summary>
		/// `cancelable` is applied after `Show`, so it overrides any value left by an earlier
		/// message. Does nothing when the banner is null.
		/// </summary>
		void ShowNotification(NotificationViewSettings content, Command onTapped = null, bool cancelable = true, Action<NotificationViewSettings> onCancel = null)
		{
			if (notificationView == null)
				return;

			notificationView.Show (content, onTapped, onCancel);
			notificationView.isCancelable = cancelable;
		}

		void HideNotification(Action<NotificationViewSettings> onHidden = null)
		{
			if (notificationView == null)
				return;
			
			// hide only if showing
			if (notificationView.isShowing)
			{
				notificationView.Hide (onHidden);
			}
		}

		public void OnNewProjectsListAvailable()
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				await ShowNewProjectListAvailable ();
			});
		}

		/// <summary>
		/// The message uses `fullyUploaded` for its count, but appears only when the stored
		/// recent-upload count is above zero.
		/// </summary>
		public void OnUploadCompleted (List<ModelSummary> results, int fullyUploaded)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				// show a message about the file(s) uploaded in the background then let it auto-hide
				if (Settings.RecentProjectUploadCount > 0)
				{
					ShowUploadsCompleted (fullyUploaded);
				}
				// keep buttons disabled while a refresh is running
				if (App.SurveyRefreshInProgress)
				{
					Disable ();
				}
			});
		}

		public void OnTotalUploadProgress (Amazon.Runtime.StreamTransferProgressArgs prog)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				if (notificationProgress?.SetProgress != null)
				{
					// `PercentDone` runs from 0 to 100 and the banner takes 0 to 1, so 45 becomes
					// 0.45. Updates are skipped until the banner has assigned `SetProgress`.
					notificationProgress.SetProgress (Convert.ToDouble (prog.PercentDone) / 100);
				}
			});
		}

		void OnResponseRestoreStarted(string response_id)
		{
			Device.BeginInvokeOnMainThread(() =>
				{
					// Non-cancelable so the user can't dismiss it before the restore ends.
					ShowNotification(notificationRevisionDownloading, null, false, null);
				});
		}

		private void OnResponseRestoreEnded(SurveyModel response)
		{
			Device.BeginInvokeOnMainThread(() =>
				{
					// If response is null hide notification
					if (response == null)
					{
						// A null response hides the banner only while it still shows the
						// downloading message, so a different notification that replaced it stays
						// up.
						if (notificationView != null && notificationView.isShowing && notificationView.TargetContent == notificationRevisionDownloading)
						{
							HideNotification();
						}
					} else
					{
						bool isAdmin = response.place != null && response.place.assignment_non_null.is_admin_requested;

						notificationRevisionDownloaded.Text = isAdmin ? "A recent assignment requires changes." : "A recent assignment has been re-downloaded.";

						ShowNotification(notificationRevisionDownloaded, new Command(async () =>
							{
								// Tapping opens the restored response's own page.
								await Navigation.PushAsync(response.response_page, App.ShouldAnimate);
							}));
					}
				});
		}

        /// <summary>
        /// Shows the upload banner if an upload is still running when the app returns. Otherwise,
        /// on Android only, the project list and work button are rechecked.
        /// </summary>
        protected override async void OnEnterForeground(App sender)
        {
            OnNewPageRequest();

            // show the uploads completed message from background operation if needed
            if (App.UploadInProgress)
            {
                ShowUploadingProjects();
            }
            else
            {
				if (App.IsAndroid)
				{
					await GetProjectsList();
				}
			}
        }

		// This is a callback used by GeoRequiredPage after geo location is found to be enabled.
		public async Task OnLoggedIn()
		{
			// remember login
			_isLoggedIn = true;
			// determine if we should pull new responses
			if (App.Geo != null)
			{
				// A null position, or exactly 0,0, is treated as unknown and replaced with the
				// last stored coordinates. A note is then logged; its payload is attached only
				// when the stored coordinates are non-zero.
				if (App.Position == null || (App.Position.Latitude == 0 && App.Position.Longitude == 0))
				{
					Log.DebugWrite("TabPage.OnLoggedIn()-> Null position, attempting to grab from local storage");
					App.Position = new Position();
					App.Position.Latitude = Settings.LastLatitude;
					App.Position.Longitude = Settings.LastLongitude;
					App.Position.FallbackTimestamp = new DateTimeOffset(Settings.LastLocationTimestamp);

					Log.DebugWrite("TabPage.OnLoggedIn()-> Position set to lat: {0}, long: {1}", App.Position.Latitude, App.Position.Longitude);
					List<KeyValuePair<string, string>> currentLocationConvertPayload = null;
					if (App.Position != null && App.Position.Latitude != 0 && App.Position.Longitude != 0)
					{
						currentLocationConvertPayload = new List<KeyValuePair<string, string>>();
						currentLocationConvertPayload.Add(new KeyValuePair<string, string>("latitude", App.Position.Latitude.ToString()));
						currentLocationConvertPayload.Add(new KeyValuePair<string, string>("longitude", App.Position.Longitude.ToString()));
					}
					// Notify that the app is using platform defaults or user settinged cached value
					await App.Api.LogLocalNotification(new UserNoteModel
					{
						text = $"Unable to resolve App position at startup, using fallback position: ({App.Position.Latitude},{App.Position.Longitude})",
						note_type= "note",
						user_id = App.User?._id,
						author = App.GetAppVersionString (App.IsAndroid),
						converted_payload = currentLocationConvertPayload?.ToArray()
					});

					App.IsFallbackLocationInUse = true;
				}
			}

			// Load responses
			if (App.Responses == null || !App.Responses.responses.HasItems ())
			{
				// Responses are fetched only when none are held in memory, so repeated logins
				// don't refetch them.
				App.Responses = await App.Api.GetResponses ();
				if (App.Responses != null)
				{
					Log.Write ("TabPage.OnLoggedIn()-> Responses modified, remaining responses: {0}", App.Responses.responses.Count);
					ResponseListModel.ResponseListUpdated ();
				}
			}

			// A pending `SurveyPage` request for a survey missing from the list forces a full
			// refresh, even when other surveys are loaded.
			if (IsForceRestoreSurveyPageNeeded ()  && !App.SurveyRefreshInProgress)
			{
				Disable ();
				ShowProjectsDownloading ();
				await API.RefreshSurveys (force: true);
			} else
			{
				// Load surveys
				if ((App.Surveys == null || !App.Surveys.surveys.HasItems ()) && !App.SurveyRefreshInProgress)
				{
					// refresh if app is active for android, only if app is not in background for ios
					if (App.IsAndroid || !App.DeviceInfo.IsInBackground ())
					{
						// Surveys are empty and nothing is running. iOS skips the download while
						// in the background, whereas Android always loads.
						Disable ();
						ShowProjectsDownloading ();
						await API.RefreshSurveys ();
					}
				} else if (App.SurveyRefreshInProgress)
				{
					// A refresh started elsewhere is running; show its state, and
					// `OnSurveysRefreshed` will clear it.
					Disable ();
					ShowProjectsDownloading ();
				} else
				{ // If surveyrefresh isnt in process let it know the surveys were updated 
					// Surveys are already loaded, so redraw, then show at most one banner: uploads
					// completed, new project list, or none. In the last case the banner is hidden
					// and buttons enabled, unless an upload or new assignments are pending.
					OnSurveysUpdated ();

					// show the uploads completed message from background operation if needed
					if (Settings.RecentProjectUploadCount > 0)
					{
						ShowUploadsCompleted (Settings.RecentProjectUploadCount);
					} else if (App.NewProjectsListAvailable)
					{
						if (App.IsAndroid || !App.DeviceInfo.IsInBackground ())
						{
							await GetProjectsList ();
						}
						await ShowNewProjectListAvailable ();
					} else
					{
						if (App.IsAndroid || !App.DeviceInfo.IsInBackground ())
						{
							await GetProjectsList ();
						}

						if (!App.UploadInProgress && !App.NewAssignmentsAvailable)
						{
							notificationView.Hide();
							Enable();
						}
					}


				}
			}

			// check if we should forceLayout
			if (App.IsAndroid)
			{
				// Android only: relayout after the content changed.
				ForceLayout ();
			}

			// clear archives if needed
			CheckArchiveClear();
			// check if we should notify of any recently expired places
			CheckExpirationNotify();
			// check if we should notify of any save errors hit
			CheckSaveErrorsHit();
			// check for unread messages if needed
			CheckUnreadMessages();

            // update UI depending on content
            if (App.UploadInProgress)
            {
                ShowUploadingProjects();
            }
		}
		#endregion

		#region Utility Methods
		#region Survey Restore Page
		private bool IsRestoreSurveyPageNeeded()
		{
			return App.PageRequest?.pageType == typeof(SurveyPage);
		}

		/// <summary>
		/// Returns true when the pending request's `survey_id` matches no loaded survey. It is also
		/// true when `App.Surveys` or its list is null, because the lookup then yields null.
		/// </summary>
		private bool IsForceRestoreSurveyPageNeeded()
		{
			if (IsRestoreSurveyPageNeeded ())
			{
                // if the assignment is not in the surveys list then we need to refresh/redownload
				return App.Surveys?.surveys?.FirstOrDefault(x => x._id == App.PageRequest.data?.survey_id) == null;
			}
			return false;
		}
		#endregion

		/// <summary>
		/// Gathers, per survey, expired places not yet notified and builds one alert such as "(2)
		/// Title". Their assignment ids are then recorded and saved, so later calls skip them. The
		/// lazy query is enumerated by `AddRange` and `Count` before the notified list changes, so
		/// both see the same places.
		/// </summary>
		private async void CheckExpirationNotify()
		{
			if (App.Surveys?.surveys == null)
				return;
			
			StringBuilder sb = new StringBuilder ("The following projects have assignments that are now expired:\n\n");
			int expiredCount = 0;
			var expiredPlaces = new List<PlaceModel> ();
			foreach (var pm in App.Surveys.surveys)
			{
				var currentExpired = from expiredPlace in pm.expired_places where !App.Surveys.NotifiedOfAssignmentExpiration (expiredPlace) select expiredPlace;
				expiredPlaces.AddRange (currentExpired);

				var count = currentExpired.Count ();
				if (count > 0)
				{
					sb.Append (string.Format ("({0}) {1}\n", count, pm.title));
				}
				expiredCount += count;
			}

			sb.Append ("\nIf completed, please upload these assignments now.");

			if (expiredCount > 0)
			{
				if (App.Surveys.expired_assignment_notifications == null)
				{
					App.Surveys.expired_assignment_notifications = new List<string> ();
				}
				App.Surveys.expired_assignment_notifications.AddRange (expiredPlaces.AsNotNull ().Select (x => x.assignment_non_null._id));

				await DisplayAlert ("Expired Assignments", sb.ToString (), "Okay");

				await App.Surveys.Save (runAsync: true);
			}
		}

		// check if any save errors were hit, and display a message if so
		async void CheckSaveErrorsHit ()
		{
			// Alerts at most once per 15 minutes. The flag is cleared and the time stamped before
			// the alert. Inside the window the flag stays set, so a later call can still show it.
			if (App.StorageSpaceErrorsHit)
			{
				var diff = App.LastStorageSpaceErrorNotification;
				if (diff.CompareTo (DateTime.UtcNow.AddMinutes (-15)) < 0)
				{
					App.StorageSpaceErrorsHit = false;
					App.LastStorageSpaceErrorNotification = DateTime.UtcNow;

					await Compare.DisplayAlert (this, "Save Errors", "It appears that you have hit one or more save errors in the application due to insufficient storage space on your device. Please go to your device settings and clear some space on your device to prevent any further issues using the app.", "Ok");
				}
			}
		}

		async void CheckUnreadMessages()
		{
			// The API call is limited to one per hour by `LastMessageCountCheck`, which this
			// method doesn't update itself.
			if (DateTime.UtcNow - Settings.LastMessageCountCheck > TimeSpan.FromHours (1))
			{
				await App.Api.CheckUnreadMessages();
			}
		}

		void CheckArchiveClear()
		{
			if (App.User == null)
			{
				return;
			}

			// A stored time in the future, for example after the clock was set back, is reset to
			// now. Cleanup then waits a full span instead of being put off until the clock catches
			// up.
			var diff = (DateTime.Now - Settings.LastClearArchiveTime);
			if (diff.TotalSeconds < 0)
			{
				Settings.LastClearArchiveTime = DateTime.Now;
			}
			
			if (Settings.LastClearArchiveTime + ARCHIVE_CLEAR_SPAN < DateTime.Now)
			{
				Settings.LastClearArchiveTime = DateTime.Now;
				Utilities.CleanArchives();
			}
		}

		/// <summary>
		/// `Disable` and `Enable` are virtual; overrides should call base so `IsRefreshing` stays
		/// in step.
		/// </summary>
		protected virtual void Disable()
		{
			IsRefreshing = true;
		}

		protected virtual void Enable()
		{
			IsRefreshing = false;
		}

		/// <summary>
		/// `Disable` at the start is paired with `Enable` at the end, and both run even when there
		/// is no connection. The banner appears on Android or when forced, unless upload progress
		/// is showing. Responses are fetched only if empty, and the list-updated event fires
		/// whenever responses exist.
		/// </summary>
		protected async Task DoRefresh(bool forceDownloadingDisplay = false)
		{
			Disable ();
			// check for connection
			if (await UI.ConnectedMsg (this))
			{
				// set activity characteristics as needed
				if ((App.IsAndroid || forceDownloadingDisplay) && notificationView.TargetContent != notificationProgress)
				{
					ShowProjectsDownloading ();
				}

				// Retrieve all responses
				if (App.Responses == null || !App.Responses.responses.HasItems ())
				{
					App.Responses = await App.Api.GetResponses ();
				}
				if (App.Responses != null)
				{
					Log.Write ("TabPage.DoRefresh()-> Responses modified, remaining responses: {0}", App.Responses.responses.Count);
					ResponseListModel.ResponseListUpdated ();
				}

				// perform actual refresh
				if (!await API.RefreshSurveys(true, true))
				{
					notificator.Notify(ToastNotificationType.Error, "Error", "There was an error updating your survey list, please check your connection and try again.", System.TimeSpan.FromSeconds(6));
				}
			}

			Enable ();
		}
		#region Loading/Progress Views
		/// <summary>
		/// Non-cancelable so the user can't dismiss it mid-download; `OnSurveysRefreshed` hides it.
		/// </summary>
		void ShowProjectsDownloading ()
		{
			if (notificationView != null && notificationActivity != null)
			{
				notificationView.isCancelable = false;
				notificationView.Show (notificationActivity);
			}
		}

		/// <summary>
		/// A tap clears the new-assignments flag and refreshes with the banner forced. Taps during
		/// an active refresh are ignored.
		/// </summary>
		void ShowNewAssignments ()
		{
			notificationView.Show (notificationNewAssignments, new Command (async () =>
			{
				if (!IsRefreshing)
				{
					App.NewAssignmentsAvailable = false;

					await DoRefresh (true);
				}
			}));
		}

		/// <summary>
		/// A count of 3 gives "3 Assignment Uploaded in Background". Tapping or cancelling resets
		/// the stored count to zero, so the message isn't shown again on the next login or hide.
		/// </summary>
		void ShowUploadsCompleted (int count)
		{
			notificationProgress.ShowProgress = false;
			notificationProgress.Text = $"{count} Assignment Uploaded in Background";
			notificationView.isCancelable = true;
			notificationView.Show (notificationProgress, new Command (() =>
			{
				Settings.RecentProjectUploadCount = 0;
				if (notificationView != null && notificationView.TargetContent == notificationProgress)
				{
					notificationView.Hide ();
				}
			}), (hiddenView) =>
			{
				Settings.RecentProjectUploadCount = 0;
			});
		}

		/// <summary>
		/// Switches the shared progress settings back into progress mode, non-cancelable, with no
		/// tap action.
		/// </summary>
		void ShowUploadingProjects()
		{
			notificationProgress.ShowProgress = true;
			notificationProgress.Text = "Uploading Projects";
			notificationView.isCancelable = false;
			notificationView.Show (notificationProgress, null);
		}

		private async Task ShowNewProjectListAvailable()
		{
		}
		#endregion
		#endregion
		#region Version Checks
		/// <summary>
		/// Runs on the thread pool and returns false when offline without touching the stored
		/// result. It rechecks when the last result was defunct or `CHECK_SPAN` has passed;
		/// otherwise the cached result is returned. The time is stamped before the call.
		/// </summary>
		private Task<bool> IsAppVersionDefunct()
		{
			return Task.Run(async () =>
				{
					// only check if there is connection, default to safe value
					if (!await App.Api.IsConnected()) 
						return false;

					// check if defunct
					if (Settings.LastDefunctCheck || (DateTime.UtcNow - Settings.LastDefunctTime) >= DefunctPage.CHECK_SPAN)
					{
						Log.Write ("TabPage.IsAppVersionDefunct()-> Last defunct check: {0} @ {1}", Settings.LastDefunctCheck, Settings.LastDefunctTime.ToString());
						Settings.LastDefunctTime = DateTime.UtcNow;

						Settings.LastDefunctCheck = await App.Api.CheckDefunct ();
						Log.Write ("TabPage.IsAppVersionDefunct()-> Result: {0}", Settings.LastDefunctCheck);
					}
					return Settings.LastDefunctCheck;
				});
		}

		/// <summary>
		/// The result isn't cached. It is true only on a call that actually queried the API, so the
		/// notice appears at most once per `CHECK_SPAN`.
		/// </summary>
		private Task<bool> IsAppVersionDepreciated()
		{
			return Task.Run(async () =>
				{
					// only check if there is connection, default to safe value
					if (!await App.Api.IsConnected()) 
						return false;

					bool result = false;

					// check if depreciated
					if ((DateTime.UtcNow - Settings.LastDepreciateTime) >= DefunctPage.CHECK_SPAN)
					{
						Log.Write ("TabPage.IsAppVersionDepreciated()-> Last depreciate check @ {0}", Settings.LastDepreciateTime);
						Settings.LastDepreciateTime = DateTime.UtcNow;

						result = await App.Api.CheckDepreciated ();
						Log.Write ("TabPage.IsAppVersionDepreciated()-> Result: {0}", result);
					}
					return result;
				});
		}

		// displays a popup for the user if they are on a depreciated build
		private async Task ShowDepreciatedNotice()
		{
			// "Upgrade" opens the store page; "Later" does nothing until the next check.
			if (await Compare.DisplayAlert (this, "Updates Available", "Please upgrade to the latest Merchandiser version", "Upgrade", "Later"))
			{
				Utilities.OpenAppStoreUrl(false);
			}
		}
		#endregion
	}
}
