/*
 * Hosts the app's Android-side services and custom renderers. GcmService reads each incoming
 * Firebase data message into named fields, then picks one action by a fixed order of checks: post
 * a notification that opens MainActivity with extras, start UploadService or DailyService, update
 * locally saved survey or user models, or hand the text to App. FirebaseInstanceService stores a
 * refreshed token in preferences, then sends it to the server on a background task through
 * App.User and App.Api. The renderer classes link Forms controls to native views: the barcode
 * renderer wires a shared VisionBarcodeWrapper, and the others guard padding, drawing or touch
 * handling.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Graphics;
using Firebase.Iid;
using Firebase.Messaging;
using talraRel.Controls;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(talraRel.Controls.BarcodeControl), typeof(talraRel.Android.BarcodeControlRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(talraRel.CustomPage), typeof(talraRel.Android.CustomPageRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(talraRel.CustomButton), typeof(talraRel.Android.CustomButtonRenderer_Android))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.BoxView), typeof(talraRel.Android.CustomBoxRenderer_Android))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(talraRel.CustomLabel), typeof(talraRel.Android.CustomLabelRenderer_Android))]
namespace talraRel.Android
{
    /// <summary>
    /// The fixed Java name and the MESSAGING_EVENT filter are what let Firebase deliver data
    /// messages to this service.
    /// </summary>
    [global::Android.App.Service(Name = "com.survey.android.GcmService")]
	[global::Android.App.IntentFilter(new string[] { "com.google.firebase.MESSAGING_EVENT" })]
	public class GcmService : FirebaseMessagingService
    {
		private const int foregroundId = 3;

		// Every key is read first, and the later checks depend only on those local copies. Most
		// matched branches return early, so the diagnostics, chat-message and tracking steps at
		// the end run only when no branch matched or for NewAssignments without a new_batch_id.
		public override async void OnMessageReceived(RemoteMessage remoteMessage)
		{
			// A null message becomes an empty dictionary, so it runs the same path as a message
			// with no keys instead of throwing.
			var data = remoteMessage?.Data ?? new Dictionary<string, string>();
			var context = this;

			var msg = new StringBuilder();
			var surveyId = string.Empty;
			var type = string.Empty;
			var externalUrl = string.Empty;
			var title = string.Empty;
			var responseId = string.Empty;
			var forceAssignmentUpload = string.Empty;
			var assignmentId = string.Empty;
			var confirmationMessage = string.Empty;
			var confirmationBatchId = string.Empty;
			var offerBatchId = string.Empty;
			var newBatchId = string.Empty;
			var shareText = string.Empty;
			var placeId = string.Empty;
			var placeSurveyId = string.Empty;

			// Keys match exactly and case-sensitively; any key not listed is ignored and its field
			// stays empty.
			foreach (var key in data.Keys) {
				var value = data[key];
				if (key.Equals("message")) msg.Append(value);
				else if (key.Equals("type")) type = value;
				else if (key.Equals("survey_id")) surveyId = value;
				else if (key.Equals("external_url")) externalUrl = value;
				else if (key.Equals("title")) title = value;
				else if (key.Equals("response_id")) responseId = value;
				else if (key.Equals("ForceAssignmentUpload")) forceAssignmentUpload = value;
				else if (key.Equals("assignment_id")) assignmentId = value;
				else if (key.Equals("confirmation_message")) confirmationMessage = value;
				else if (key.Equals("confirmation_batch_id")) confirmationBatchId = value;
				else if (key.Equals("offer_batch_id")) offerBatchId = value;
				else if (key.Equals("new_batch_id")) newBatchId = value;
				else if (key.Equals("ShareText")) shareText = value;
				else if (key.Equals("place_id")) placeId = value;
				else if (key.Equals("place_survey_id")) placeSurveyId = value;
			}

			Log.DebugWrite($"GcmService.OnMessage()-> type: {type}, message: {msg.ToString()}");

			// Branch order sets precedence: a payload with both response_id and survey_id opens
			// the revision notification, and one with survey_id and type "OpenHistory" is handled
			// as a survey notification, because those checks come before the type checks.
			if (Utilities.IsValid(responseId))
			{
				var intent = new Intent(context, typeof(MainActivity));
				intent.PutExtra("response_id", responseId);

				var body = Utilities.IsValid(msg.ToString()) ? msg.ToString() : "A previous assignment is available for revision. Tap here to view it now.";
				title = Utilities.IsValid(title) ? title : "Previous Assignment Available";

				NotificationUtils.Notify(this, title, body, intent, notificationId: NotificationUtils.notificationSurveyCode, share_text: shareText);
				return;
			}
			else if (Utilities.IsValid(forceAssignmentUpload))
			{
				var uploadService = new Intent(context, typeof(UploadService));
				uploadService.PutExtra("dataAssignmentId", forceAssignmentUpload);

				// From Android O (API 26), services started while the app is in the background
				// must use the foreground variant, so the start call is chosen by SDK level here
				// and in the other service starts below.
				if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O)
				{
					StartForegroundService(uploadService);
				}
				else
				{
					StartService(uploadService);
				}
				return;
			}
			else
			{
				var notificationTitle = Utilities.IsValid(title) ? title : "Survey Retail";

				// ActionView hands the URL to whatever app handles it rather than to MainActivity;
				// when no message text is sent, the URL itself becomes the body.
				if (!string.IsNullOrEmpty(externalUrl))
				{
					var intent = new Intent(Intent.ActionView);
					intent.SetData(global::Android.Net.Uri.Parse(externalUrl));
					var body = !string.IsNullOrEmpty(msg.ToString()) ? msg.ToString() : externalUrl;

					NotificationUtils.Notify(this, notificationTitle, body, intent, notificationId: NotificationUtils.notificationSurveyCode, share_text: shareText);
					return;
				}
				else if (!string.IsNullOrEmpty(surveyId))
				{
					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("survey_id", surveyId);
					NotificationUtils.Notify(this, notificationTitle, msg.ToString(), intent, notificationId: NotificationUtils.notificationSurveyCode, share_text: shareText);
					return;
				}
				else if (!string.IsNullOrEmpty(assignmentId) && string.IsNullOrEmpty(type))
				{
					// Reached only when type is empty; an assignment_id that comes with a type
					// such as ExtensionDenied goes on to the type checks instead.
					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("assignment_id", assignmentId);
					NotificationUtils.Notify(this, notificationTitle, msg.ToString(), intent, notificationId: NotificationUtils.notificationSurveyCode, share_text: shareText);
					return;
				}
				else if (type.Equals("NewAssignments") && !Utilities.IsValid(newBatchId))
				{
					// This is the only matched branch that does not return, so it also falls
					// through to the message and tracking steps below. With a valid new_batch_id
					// the later NewAssignments branch handles the message instead, so the two
					// never both run.
					App.OnAssignmentNotificationReceived(msg.ToString());
				}
				else if (type.Equals("OpenAssignments"))
				{
					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("type", "OpenAssignments");

					NotificationUtils.Notify(this, notificationTitle, Utilities.OnNull(msg.ToString(), "Assignments available"), intent, notificationId: NotificationUtils.notificationNoticeCode, share_text: shareText);
					return;
				}
				else if (type.Equals("OpenHistory"))
				{
					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("type", "OpenHistory");

					NotificationUtils.Notify(this, notificationTitle, msg.ToString(), intent, notificationId: NotificationUtils.notificationNoticeCode, share_text: shareText);
					return;
				}
				else if (type.Equals("OpenPlaceDetail"))
				{
					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("type", "OpenPlaceDetail");
					intent.PutExtra("place_id", placeId);
					intent.PutExtra("place_survey_id", placeSurveyId);

					NotificationUtils.Notify(this, notificationTitle, msg.ToString(), intent, notificationId: NotificationUtils.notificationNoticeCode, share_text: shareText);
					return;
				}
				else if (type.Equals("OpenProfile"))
				{
					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("type", "OpenProfile");

					NotificationUtils.Notify(this, notificationTitle, msg.ToString(), intent, notificationId: NotificationUtils.notificationNoticeCode, share_text: shareText);
					return;
				}
				else if (type.Equals("OpenReferral"))
				{
					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("type", "OpenReferral");

					NotificationUtils.Notify(this, notificationTitle, msg.ToString(), intent, notificationId: NotificationUtils.notificationNoticeCode, share_text: shareText);
					return;
				}
				else if (type.Equals("ExtensionDenied"))
				{
					if (Utilities.IsValid(assignmentId))
                    {
						// Uses the cached list or loads it, and stores the result back in
						// App.Surveys. A save happens only when AddExpiredExtension returns true;
						// the notification is posted either way.
						var surveys = App.Surveys ?? await Model.Load<SurveyListModel>(false);
						App.Surveys = surveys;
						if (App.Surveys?.AddExpiredExtension(assignmentId) == true) await App.Surveys.Save(true, false, null, "expired_extension");
					}

					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("type", "ExtensionDenied");
					NotificationUtils.Notify(this, Utilities.OnNull(notificationTitle, "Extension Request Denied"), msg.ToString(), intent, notificationId: NotificationUtils.notificationNoticeCode, share_text: shareText);
					return;
				}
				else if (type.Equals("ConfirmAssignment") || type.Equals("ConfirmAssignments"))
				{
					// Awaited so the assignment flag is saved before the handler returns.
					await ConfirmAssignmentNotice(assignmentId, confirmationMessage, confirmationBatchId);
					return;
				}
				else if (type.Equals("ConfirmAtRiskAssignments"))
				{
					ConfirmAtRiskAssignmentNotice(confirmationMessage, confirmationBatchId);
					return;
				}
				else if (type.Equals("OfferAssignments"))
				{
					var body = !string.IsNullOrEmpty(msg.ToString()) ? msg.ToString() : "You have a new assignment offer!";
					var intent = new Intent(this, typeof(MainActivity));
					// A boolean extra rather than the "type" string used by most branches, so
					// MainActivity reads this case by key presence.
					intent.PutExtra("OfferAssignments", true);
					intent.PutExtra("offer_batch_id", offerBatchId);

					title = Utilities.IsValid(title) ? title : "Survey Team";

					NotificationUtils.Notify(this, title, body, intent, notificationId: NotificationUtils.notificationAssignmentCode, share_text: shareText);
					return;
				}
				else if (type.Equals("ResponseReminders"))
				{
					// No notification is posted here; the title and text travel to DailyService as
					// extras.
					var uploadService = new Intent(context, typeof(DailyService));
					uploadService.PutExtra("dataTitle", title);
					uploadService.PutExtra("dataMessage", msg.ToString());

					if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O)
					{
						StartForegroundService(uploadService);
					}
					else
					{
						StartService(uploadService);
					}
					return;
				}
				else if (type.Equals("OpenRecommendedPlaces"))
				{
					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("OpenRecommendedPlaces", true);
					var body = Utilities.IsValid(msg.ToString()) ? msg.ToString() : "New recommended places nearby!";

					NotificationUtils.Notify(this, notificationTitle, body, intent, notificationId: NotificationUtils.notificationNoticeCode, share_text: shareText);
					return;
				}
				else if (type.Equals("OpenPayments"))
				{
					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("type", "OpenPayments");

					NotificationUtils.Notify(this, notificationTitle, msg.ToString(), intent, notificationId: NotificationUtils.notificationNoticeCode, share_text: shareText);
					return;
				}
				else if (type.Equals("OpenUploads"))
				{
					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("type", "OpenUploads");

					NotificationUtils.Notify(this, notificationTitle, msg.ToString(), intent, notificationId: NotificationUtils.notificationNoticeCode, share_text: shareText);
					return;
				}
				else if (type.Equals("NewAssignments") && Utilities.IsValid(newBatchId))
				{
					// Pairs with the earlier NewAssignments check: only messages that carry a
					// valid new_batch_id reach here.
					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("new_batch_id", newBatchId);
					intent.PutExtra("type", "NewAssignments");
					var body = Utilities.IsValid(msg.ToString()) ? msg.ToString() : "New assignments are available.";

					NotificationUtils.Notify(this, notificationTitle, body, intent, notificationId: NotificationUtils.notificationNoticeCode, share_text: shareText);
					return;
				}
				else if (type.Equals("UserOnProbation"))
				{
					// Loads the user if not cached and writes it back to App.User; probation_date
					// is set and saved only for a logged-in user, but the notification opens the
					// profile regardless.
					var user = App.User ?? await Model.Load<UserModel>(false);
					App.User = user;
					if(App.User?.IsLoggedIn() == true)
                    {
						App.User.probation_date = DateTime.UtcNow;
						await App.User.Save(true, false, null, "user_on_probation");
					}
					
					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("type", "OpenProfile");

					NotificationUtils.Notify(this, notificationTitle, msg.ToString(), intent, notificationId: NotificationUtils.notificationNoticeCode, share_text: shareText);
					return;
				}
				else if (type.Equals("UserOffProbation"))
				{
					var user = App.User ?? await Model.Load<UserModel>(false);
					App.User = user;
					if (App.User?.IsLoggedIn() == true)
					{
						// DateTime.MinValue marks the off-probation state, where the branch above
						// stores the current UTC time.
						App.User.probation_date = DateTime.MinValue;
						await App.User.Save(true, false, null, "user_off_probation");
					}

					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("type", "OpenProfile");

					NotificationUtils.Notify(this, notificationTitle, msg.ToString(), intent, notificationId: NotificationUtils.notificationNoticeCode, share_text: shareText);
					return;
				}
			}

			// The message text is lowercased but the type is compared exactly, so a message
			// "Diagnostics" or a type "Diagnostics" both start the diagnostics upload, while a
			// type "diagnostics" does not.
			if (msg.ToString().ToLower().Equals("diagnostics") || type.Equals("Diagnostics"))
			{
				var serviceIntent = new Intent(context, typeof(UploadService));
				serviceIntent.PutExtra(UploadService.DATA_UPLOAD_DIAGNOSTICS, true);
				if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O)
		        {
			        StartForegroundService(serviceIntent);
		        }
		        else
		        {
			        StartService(serviceIntent);
		        }
			}
			else
			{
				var message = msg.ToString();
				if (Utilities.IsValid(message))
				{
					// A system notification is posted only when App.OnNewMessageReceived returns
					// false; it uses the chat code, group and channel, allows inline reply and
					// adds a group summary.
					if (!App.OnNewMessageReceived(title, message))
					{
						var intent = new Intent(this, typeof(MainActivity));
						intent.PutExtra("type", "OpenMessages");
						NotificationUtils.Notify(this, title, message, intent, notificationId: NotificationUtils.notificationChatCode, groupName: "notificationChatGroup", channelID: NotificationUtils.notificationChatChannel, allowReply: true, addSummaryNotification: true, share_text: shareText);
					}
				}
			}

			// Reached only by the fall-through paths described at the top of this method, so most
			// handled types are not tracked here.
			var trackString = "Push Notification Received";
			var trackData = new Dictionary<string, string>();
			trackData.Add("type", type);
			trackData.Add("survey_id", surveyId);
			trackData.Add("place_id", placeId);
			trackData.Add("response_id", responseId);
			TrackingHelper.TrackEvent(trackString, trackData);
		}

		// When an assignment id is given, loads the survey list if it is not cached, finds the
		// assignment's place, sets confirmation_reqeusted on its assignment and saves. The
		// notification is shown even when no place is found or no id is given.
		async Task ConfirmAssignmentNotice(string assignment_id, string message, string batch_id)
		{
			SurveyPlace assignmentSurveyPlace = null;
			if (Utilities.IsValid(assignment_id))
			{
				var surveys = App.Surveys ?? await Model.Load<SurveyListModel>(false);
                App.Surveys = surveys;
				assignmentSurveyPlace = App.Surveys?.GetAssignmentSurveyPlace(assignment_id);
				if (assignmentSurveyPlace?.place != null)
				{
					assignmentSurveyPlace.place.assignment_non_null.confirmation_reqeusted = true;
					await App.Surveys.Save(true, false, null, "confirm_assignment");
				}
			}

			if (!Utilities.IsValid(message))
			{
				// Message fallback order: the sent text, then the assignment's title when a place
				// was found, then a generic prompt.
				if(assignmentSurveyPlace?.place != null) message = assignmentSurveyPlace.title;
				else message = "Please confirm your assignments.";
			}
			NotificationUtils.ShowAssignmentConfirmNotification(this, assignment_id, message, batch_id, "ShowConfirmations");
		}

		// Passes a null assignment id, so this notice is tied only to the batch id and opens the
		// at-risk confirmation view.
		void ConfirmAtRiskAssignmentNotice(string message, string batch_id)
		{
			if (!Utilities.IsValid(message)) message = "You have an assignment that is nearing its deadline.";
			NotificationUtils.ShowAssignmentConfirmNotification(this, null, message, batch_id, "ShowAtRiskConfirmations");
		}

        public override void OnDestroy()
        {
            // Releases the database helper before the base teardown.
            MainActivity.DisposeDbHelper(this);

            base.OnDestroy();
        }
    }

	/// <summary>
	/// Receives INSTANCE_ID_EVENT broadcasts when Firebase issues a new token.
	/// </summary>
	[global::Android.App.Service]
	[global::Android.App.IntentFilter(new string[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
	public class FirebaseInstanceService : FirebaseInstanceIdService
	{
		public const string DataFirebaseToken = "dataFirebaseToken";
		const string TAG = "MyFirebaseIIDService";

		public override void OnTokenRefresh()
		{
			var refreshedToken = FirebaseInstanceId.Instance.Token;
			// Saved to preferences first, so UpdateNotificationToken can still find the token
			// through its preference fallback when App.DeviceToken is empty.
			PreferenceUtils.PutDefaultPreference(this, DataFirebaseToken, refreshedToken);
			global::Android.Util.Log.Debug(TAG, "Refreshed token received");
			SendRegistrationToServer(refreshedToken);
		}

        void SendRegistrationToServer(string token)
        {
			// Runs off the callback thread; InitHelpers is awaited before the upload. Exceptions
			// inside this task are not observed by any caller.
			Task.Run(async () => {
				App.DeviceToken = token;
				await MainActivity.InitHelpers(this, false);
				await UpdateNotificationToken();
			});
        }

		/// <summary>
		/// Save the notification token and device type to the server
		/// </summary>
		async Task UpdateNotificationToken()
		{
			// Nothing is sent until a user with a non-empty _id is in App.User; the token stays in
			// preferences for a later call.
			if (App.User != null && !string.IsNullOrEmpty(App.User._id))
			{
				if (!string.IsNullOrEmpty(App.DeviceToken)) App.User.notification_token = App.DeviceToken;

				// Falls back to the stored preference only when neither App.DeviceToken nor the
				// user's existing token has a value.
				if (string.IsNullOrEmpty(App.User.notification_token))
				{
					App.User.notification_token = PreferenceUtils.GetDefaultPreference(this, DataFirebaseToken);
				}

				App.User.UpdateAppInfo();

				App.User.device_type = "android";
				// Creates the shared API client lazily and keeps it in App.Api for other callers.
				App.Api = App.Api ?? new API();
				await App.Api.UpdateNotificationToken(App.User, "firebaseAndroid");
			}
		}
	}

    /// <summary>
    /// Acts as the IBarcodeView for a BarcodeControl: the control calls back into this renderer to
    /// start and stop scans, which are passed on to the wrapper built when the element is attached.
    /// </summary>
    public class BarcodeControlRenderer : Xamarin.Forms.Platform.Android.AppCompat.ViewRenderer<BarcodeControl, RelativeLayout>, IBarcodeView
    {
        talraRel.Controls.BarcodeControl barcodeControl;
		VisionBarcodeWrapper barcodeWrapper;
		BarcodeScanSettings scanSettings;
        /// <summary>
        /// Set when a scan is requested before OnElementChanged has created the wrapper; the scan
        /// is replayed once it exists.
        /// </summary>
        bool queueScanning;

		public bool IsScanning()
		{
			return barcodeWrapper != null && barcodeWrapper.isScanning;
		}

        public void RequestStartScan(BarcodeScanSettings scanSettings)
		{
			// Settings are stored before the null check so the replay in OnElementChanged uses the
			// most recent request.
			this.scanSettings = scanSettings;

            if (barcodeWrapper == null)
			{
				queueScanning = true;
				return;
			}
			
			barcodeWrapper.StartScan(scanSettings);
		}

		public void RequestStopScan()
		{
			barcodeWrapper?.StopScan();
		}

		public BarcodeControlRenderer(global::Android.Content.Context context) : base(context)
		{
			
		}

		protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<talraRel.Controls.BarcodeControl> e)
        {
            base.OnElementChanged(e);

            // Skips a removed element and a repeat of the same element, so the wrapper is not
            // rebuilt for an unchanged control.
            if (e?.NewElement == null || barcodeControl == e?.NewElement) return;

            barcodeControl = e.NewElement;
            barcodeControl.barcodeView = this;

			barcodeWrapper = new VisionBarcodeWrapper(MainActivity.CONTEXT);
			// The new wrapper replaces the static Singleton, so the latest attached barcode
			// control owns it, and its scan type, callback and Close action are copied from that
			// control.
			VisionBarcodeWrapper.Singleton = barcodeWrapper;
			VisionBarcodeWrapper.Singleton.scanType = barcodeControl.scanType;
			VisionBarcodeWrapper.Singleton.scanCallback = barcodeControl.callback;
			VisionBarcodeWrapper.Singleton.Close = barcodeControl.Close;

			RelativeLayout view = VisionBarcodeWrapper.Singleton.View;
			SetNativeControl(view);

            // The flag is cleared before the call so the replayed request, which now finds a
            // wrapper, cannot queue itself again.
            if(queueScanning)
			{
				queueScanning = false;
				RequestStartScan(scanSettings);
			}
        }

		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			base.OnLayout(changed, l, t, r, b);
		}
	}

    public class CustomPageRenderer : PageRenderer
    {
        public CustomPageRenderer(global::Android.Content.Context context) : base(context)
        {
        }

        public CustomPageRenderer(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base()
        {

        }
    }

    /// <summary>
    /// Copies the CustomButton's Padding onto the native button once, and skips drawing when the
    /// native or Forms side is gone.
    /// </summary>
    public class CustomButtonRenderer_Android : ButtonRenderer
    {
        public bool isSet;

        public CustomButtonRenderer_Android(global::Android.Content.Context context) : base(context)
        {
        }

        public CustomButtonRenderer_Android(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base()
        {

        }

        bool isValid
		{
			get
			{
				// True only while the native control, its Java handle and the Forms element all
				// exist.
				return Control != null && Control.Handle != IntPtr.Zero && Element != null;
			}
		}

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // isSet makes this run on the first property change after the control is valid; later
            // padding changes are not applied.
            if (!isSet && isValid)
			{
				CustomButton labelControl = (CustomButton)Element;
                global::Android.Widget.Button labelView = (global::Android.Widget.Button)Control;
                if (labelControl != null && labelView != null)
                {
					isSet = true;
					var padding = labelControl.Padding;
					labelView.SetPadding((int)padding.Left, (int)padding.Top, (int)padding.Right, (int)padding.Bottom);
					// Minimum size equals the padding sums: padding (10, 5, 10, 5) gives a minimum
					// width of 20 and a minimum height of 10 pixels, since the values are passed
					// unconverted.
					labelView.SetMinWidth((int)(padding.Left + padding.Right));
					labelView.SetMinHeight((int)(padding.Top + padding.Bottom));
					labelView.SetIncludeFontPadding(true);
                }
            }
        }

        public override void Draw(Canvas canvas)
        {
            // Skips drawing when the control, element or canvas handle is missing, so no native
            // call is made on a released view.
            if (isValid && canvas != null && canvas.Handle != IntPtr.Zero)
                base.Draw(canvas);
        }
    }

    public class CustomBoxRenderer_Android : BoxRenderer
    {
        public CustomBoxRenderer_Android(global::Android.Content.Context context) : base(context)
        {
        }

        public CustomBoxRenderer_Android(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base()
        {

        }

        /// <summary>
        /// Any exception from base touch handling is reported and the touch is returned as
        /// unhandled (false) instead of propagating; the label renderer below does the same.
        /// </summary>
        public override bool OnTouchEvent(global::Android.Views.MotionEvent e)
        {
            try
            {
                return base.OnTouchEvent(e);
            }
            catch (Exception ex)
            {
                TrackingHelper.TrackHandledException(ex);
            }

            return false;
        }
    }

    public class CustomLabelRenderer_Android : LabelRenderer
    {
        public CustomLabelRenderer_Android(global::Android.Content.Context context) : base(context)
        {
        }

        public CustomLabelRenderer_Android(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base()
        {

        }

        public override bool OnTouchEvent(global::Android.Views.MotionEvent e)
        {
            try
            {
                return base.OnTouchEvent(e);
            }
            catch (Exception ex)
            {
                TrackingHelper.TrackHandledException(ex);
            }

            return false;
        }
    }
}
