/*
 * Builds a help screen that shows account and device details and offers buttons for contacting
 * support, uploading diagnostics, testing barcode scanning, opening help web pages and viewing
 * update notes. HelpPage also acts as the barcode scan callback: when a PDF417 code arrives, it
 * parses it as a license and shows the fields in a popup. BarcodeDiagnosticsPage runs the device's
 * scan test once, on its first appearance. It then shows the result, reveals a barcode capture
 * control for a manual try, and uploads the test result.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using Newtonsoft.Json;
using Xamarin.Forms.Internals;
using NGraphics;
using Color = Xamarin.Forms.Color;
using PCLStorage;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Survey.Helper;
using talraRel.Controls;

namespace talraRel
{
	/*
	 * Help
	 * 
	 * This page gives the user access to our support staff, version number, emergency diagnostics information, update notes and about information.  Our code of conduct, guide / tutorial and FAQ are all available here as well.  
	 */
	public class HelpPage
		: CustomPage, IBarcodeScanCallback
	{
		/// <summary>
		/// Shared by the emergency command, which shows and hides it, and by OnDiagnosticsProgress,
		/// which feeds it upload progress.
		/// </summary>
		UploadCell diagnosticsStatus;
		/// <summary>
		/// Asked for the latest app version each time the page appears, before the detail labels
		/// are filled.
		/// </summary>
		AppUpdateView updateView;
		public HelpPage()
		{
			Title = "Help";
			Icon = "help.png";
		
			var email = new CustomLabel(NamedSize.Medium, UI.Highlight);
			var version = new CustomLabel(NamedSize.Small, default(Color)) { };
			var b = new CustomLabel(NamedSize.Small, default(Color)) { Text = "If you are having trouble uploading a completed project, please click \"Send Emergency Diagnostics\"." };

			var id = new CustomLabel(NamedSize.Micro, default(Color)) { };
			var location = new CustomLabel(NamedSize.Micro, default(Color)) { };
			var path = new CustomLabel(NamedSize.Micro, default(Color)) { };
			var storage = new CustomLabel(NamedSize.Micro, default(Color)) { };
			var osVersion = new CustomLabel(NamedSize.Micro, default(Color)) { };
			// The status cell is configured once and stays hidden until an emergency upload
			// starts.
			diagnosticsStatus = new UploadCell();
			diagnosticsStatus.projectDisplay.label.Text = "Diagnostics Status";
			diagnosticsStatus.projectDisplay.SetSimpleDisplay();
			diagnosticsStatus.ToggleDivider(false);
			diagnosticsStatus.IsVisible = false;

			var feedback = new CustomButton()
			{
				Text = "CONTACT SUPPORT",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				IsBanner = true
			};
			// The button is disabled for the navigation call and re-enabled as soon as
			// NavigateToPage returns.
			feedback.Command = new Command(() =>
			{
				feedback.IsEnabled = false;
				App.RootPage?.NavigateToPage(new MessagesPage() { OpenNewChatViewOnStart = true });
				if (feedback != null)
				{
					feedback.IsEnabled = true;
				}
			});
			var emergency = new CustomButton()
			{
				Text = "SEND EMERGENCY DIAGNOSTICS",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				IsBanner = true
			};
			// Flow: confirm with the user, show the busy state and progress cell, await the
			// upload, then hide them and report the counts. If the user declines the first prompt,
			// only the button is re-enabled.
			emergency.Command = new Command(async (dummy) =>
			{
				emergency.IsEnabled = false;
				var body = $"This will upload all raw data files to Northwind Research's support team for analysis and may take a few minutes.  \n\nWhen it completes, please contact support to explain the issue that you encountered.";
				if (await DisplayAlert("Send Diagnostics?", body, "Yes", "No"))
				{
					UI.Busy(this);
					diagnosticsStatus.IsVisible = true;
					// Resets the progress display to zero before the first progress callback
					// arrives.
					diagnosticsStatus.uploadDisplay.setStartUpload(0);
					// OnDiagnosticsProgress is passed as the progress callback, so the status cell
					// updates while this await is pending.
					var result = await S3Utilities.UploadDiagnostics(true, OnDiagnosticsProgress);
					UI.NotBusy(this);
					diagnosticsStatus.IsVisible = false;

					// The size uses the format "0.##", so 3.456 MB shows as "3.46MB" and 2.0 MB
					// shows as "2MB".
					var str = $"Attempted to upload {result.total_files}({result.total_size_megabytes:0.##}MB) files.\n\nSuccess: {result.uploaded_files}\nFailed: {result.error_files}\nNot Found: {result.not_found_files}";

					str += "\n\nWould you like to contact support now?";
					// Runs before the second prompt, so the API is told that diagnostics were sent
					// whatever the user answers next.
					App.Api.DiagnosticsSent(App.User, false);
					if (await DisplayAlert("Diagnostics Complete", str, "Contact Support", "No Thanks"))
					{
						App.RootPage?.NavigateToPage(new MessagesPage() { OpenNewChatViewOnStart = true });
					}
				}
				emergency.IsEnabled = true;
			});

			// Shown only on Android; on other platforms the button exists but is hidden.
			var barcodeDiagnostics = new CustomButton()
			{
				Text = "BARCODE SCAN TEST",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				IsBanner = true,
				IsVisible = App.IsAndroid
			};
			// Opens the diagnostics page modally inside a NavigationPage so its Close toolbar item
			// has a bar to appear in.
			barcodeDiagnostics.Command = new Command(async (dummy) =>
			{
				barcodeDiagnostics.IsEnabled = false;
				var continueScan = await DisplayAlert("Barcode Scanner Test", $"This option will test if your device supports barcode scanning.", "Continue", "Nevermind");
				if (continueScan)
				{
					await Navigation.PushModalAsync(new NavigationPage(new BarcodeDiagnosticsPage()) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White }, App.ShouldAnimate);
				}
				barcodeDiagnostics.IsEnabled = true;
			});

			// This button and the next two open external help pages in the device browser through
			// Device.OpenUri.
			var b3 = new CustomButton()
			{
				Text = "FAQ",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				IsBanner = true,
				Command = new Command(() => Device.OpenUri(new Uri("https://help.northwind.example/hc/en-us")))
			};

			var b4 = new CustomButton()
			{
				Text = "CODE OF CONDUCT",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				IsBanner = true,
				Command = new Command(() => Device.OpenUri(new Uri("https://support.northwind.example/hc/en-us/articles/115005317103-Code-of-Conduct")))
			};
			var b5 = new CustomButton()
			{
				Text = "HOW-TO / GUIDE",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				IsBanner = true,
				Command = new Command(() => Device.OpenUri(new Uri("https://www.northwind.example/help/isurvey")))
			};
			var b4a = new CustomButton()
			{
				Text = "ABOUT",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				IsBanner = true,
				Command = new Command(async () =>
				{
					await Navigation.PushAsync(new AboutPage(), App.ShouldAnimate);
				})
			};
			// Opens the same new-chat view as CONTACT SUPPORT.
			var b6 = new CustomButton()
			{
				Text = "UPLOAD FILES",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				IsBanner = true,
				Command = new Command(() =>
				{
					App.RootPage?.NavigateToPage(new MessagesPage() { OpenNewChatViewOnStart = true });
				})
			};
			// The current and previous update notes are both pushed modally with the same bar
			// colours as the barcode test page.
			var b7 = new CustomButton()
			{
				Text = "LATEST UPDATE NOTES",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				IsBanner = true,
				Command = new CustomCommand(async () =>
				{

					await Navigation.PushModalAsync(new NavigationPage(new UpdateNotesPage())
						{ BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White }, App.ShouldAnimate);
				})
			};
			var b8 = new CustomButton()
			{
				Text = "PREVIOUS UPDATE NOTES",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				IsBanner = true,
				Command = new CustomCommand(async () =>
				{

					await Navigation.PushModalAsync(new NavigationPage(new PreviousUpdateNotesPage())
						{ BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White }, App.ShouldAnimate);
				})
			};

			updateView = new AppUpdateView();
			var scanButton = new CustomButton()
			{
				Text = "Scan License",
				BackgroundColor = Color.Transparent,
				BorderColor = UI.Black, BorderWidth = 1, BorderRadius = (App.IsAndroid ? 1 : 0), TextColor = UI.Black,
				CommandParameter = true, HorizontalOptions = LayoutOptions.FillAndExpand, IsBanner = true
			};
			// The button is disabled during the push and re-enabled in finally, so a navigation
			// exception still leaves it usable.
			Command scanCommand = new Command(async () =>
			{
				scanButton.IsEnabled = false;
				try
				{
					// Passing this as the callback routes scan results from BarcodeCapturePage
					// back into OnBarcodeScan.
					await Navigation.PushAsync(new BarcodeCapturePage(this, null), App.ShouldAnimate);
				}
				catch (Exception)
				{

				} finally
				{
					scanButton.IsEnabled = true;
				}
			});
			scanButton.Command = scanCommand;
			var layout = new StackLayout()
			{
				Children =
				{
					updateView,
					email, version, osVersion, b,
					feedback,
					diagnosticsStatus,
					emergency,
					barcodeDiagnostics,
					b3, b4, b5, b4a,b7,b8,b6,
					id, location, path, storage
				},
			};

			Content = new ScrollView
			{
				Content = layout,
				Padding = 10,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			// Runs on every appearance, so the labels pick up changes in user, position or
			// storage. The update check is awaited first, so the labels fill only after it
			// finishes.
			Appearing += async (sender, e) =>
			{
				await updateView.GetLatestVersion();

				email.Text = App.User.email;
				version.Text = $"v{App.Version}";
				id.Text = $"Id: {App.User._id}";
				// Prints "latitude x longitude" when a position is known, otherwise "unknown".
				location.Text = $"Location: {(App.Position != null ? App.Position.Latitude.ToString() + " x " + App.Position.Longitude.ToString() : "unknown")}";
				path.Text = $"Path: {FileSystem.Current.LocalStorage.Path}";
				// Divides bytes by 1000 twice to get decimal megabytes: 2,500,000,000 bytes become
				// 2500MB.
				var availbleStorage = App.DeviceInfo.GetAvailableStorageBytes() / 1000.0 / 1000.0;
				var totalStorage = App.DeviceInfo.GetTotalStorageBytes() / 1000.0 / 1000.0;
				// The storage line is set on every non-Android device and on Android only when the
				// version number is 18 or higher; otherwise the label keeps its previous text.
				if (!App.IsAndroid || App.DeviceInfo.GetVersionNumber() >= 18)
				{
					storage.Text = $"Storage: {availbleStorage:0.##}MB Available ({totalStorage:0.##}MB Total)";
				}
				osVersion.Text = App.DeviceInfo.GetVersionName();
			};
			// Clears the account and location labels when the page is hidden; the storage and OS
			// version labels keep their last values.
			Disappearing += (sender, e) =>
			{
				email.Text = "";
				version.Text = "unknown";
				id.Text = "";
				location.Text = "unknown";
				path.Text = "";
			};
		}

		/// <summary>
		/// While one scan is being handled, further callbacks are ignored; the flag is cleared at
		/// the end of each handled call.
		/// </summary>
		bool processingScan = false;
		public void OnBarcodeScan(SurveyScanSession scan)
		{
			if (!processingScan)
			{
				processingScan = true;
				var codes = scan?.NewlyRecognizedCodes;
				if (codes.HasItems())
				{
					// Only PDF417 codes are handled; a scan with other symbologies falls through
					// and just clears the flag.
					if (codes.Any(x => x.Symbology == SurveySymbology.Pdf417))
					{
						// Pops the capture page without awaiting it, then shows the popup for the
						// first PDF417 code.
						Navigation.PopAsync(App.ShouldAnimate);
						var barcode = codes?.FirstOrDefault(x => x.Symbology == SurveySymbology.Pdf417);
						var license = new LicenseDataModel();
						license.Parse(barcode?.Data);
						// Parse sets is_ok; when it is false, the popup shows the parser's error
						// text instead of the fields.
						if (license.is_ok)
						{
							StringBuilder result = new StringBuilder();
							// Prints "DL" for a driver's license and "ID" for any other identity
							// card.
							result.AppendLine($"Driver's License or ID: {(license.is_drivers_license ? "DL" : "ID")}");
							result.AppendLine($"Driver's License or ID Number: {license.id_number}");
							result.AppendLine($"First Name: {license.first_name}");
							result.AppendLine($"Middle Name: {license.middle_name}");
							result.AppendLine($"Last Name: {license.family_name}");
							result.AppendLine($"Expiration: {license.expiration_date}");
							result.AppendLine($"DOB: {license.date_of_birth}");
							result.AppendLine($"Under 18 Until: {license.under_18_until}");
							result.AppendLine($"Address 1: {license.address}");
							result.AppendLine($"Address 2: {license.address2}");
							result.AppendLine($"City: {license.city}");
							result.AppendLine($"State: {license.state}");
							result.AppendLine($"Postal Code: {license.postal_code}");
							result.AppendLine($"Country: {license.country}");
							var popup = new GenericMessagePopup(this, "Scanned License", result.ToString());
							ShowPopup(popup);
						} else
						{
							var popup = new GenericMessagePopup(this, "Error Scanning License", license?.error);
							ShowPopup(popup);
						}
					}
				}
				processingScan = false;
			}
		}

		/// <summary>
		/// Progress can be reported off the UI thread, so the cell update is queued on the main
		/// thread.
		/// </summary>
		public void OnDiagnosticsProgress(StreamTransferProgressArgs progress)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				diagnosticsStatus.uploadDisplay.setProgress(progress);
			});
		}
	}

	/// <summary>
	/// Modal page that checks barcode detection automatically and then lets the user try a scan by
	/// hand.
	/// </summary>
	public class BarcodeDiagnosticsPage : CustomPage
	{
		/// <summary>
		/// Keeps the automatic test to the first appearance; later appearances return at once.
		/// </summary>
		bool initialRun = false;
		public BarcodeDiagnosticsPage()
		{
			Title = "Scan Test";
			// The toolbar Close item and the bottom CLOSE button run the same logic: pop the modal
			// only while the page still has a parent, and log any exception as a warning.
			ToolbarItems.Add(new ToolbarItem()
			{
				Text = "Close",
				Command = new Command(async () =>
				{
					try
					{
						if (Parent != null)
						{
							await Navigation.PopModalAsync(App.ShouldAnimate);
						}
					}
					catch (Exception e)
					{
						TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.WARNING);
					}
				})
			});
			var titleLabel = new CustomLabel(UI.Styles.LabelSurveyTitle) { HorizontalOptions = LayoutOptions.CenterAndExpand, HorizontalTextAlignment = TextAlignment.Center };
			var resultsLabel = new CustomLabel(UI.Styles.LabelMedium) { HorizontalOptions = LayoutOptions.FillAndExpand };
			var activity = new ActivityIndicator() { Color = UI.Green, IsRunning = true };
			// Barcode capture control for the manual test, hidden until the automatic test
			// finishes.
			var capture = new _Question_barcode(new QuestionModel() { _id = "000000000000000000000000" }, this, null, null);

			var close = new CustomButton()
			{
				VerticalOptions = LayoutOptions.End,
				Text = "CLOSE", IsBanner = true,
				Command = new Command(async () =>
				{
					try
					{
						if (Parent != null)
						{
							await Navigation.PopModalAsync(App.ShouldAnimate);
						}
					}
					catch (Exception e)
					{
						TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.WARNING);
					}
				})
			};
			// The zero-height spacer with EndAndExpand pushes the CLOSE button to the bottom below
			// the scroll view.
			Content = new StackLayout()
			{
				Spacing = 0,
				Children =
				{
					new ScrollView()
					{
						Content = new StackLayout(){
							Padding = 0,
							Children =
							{
								new StackLayout()
								{
									Padding = new Thickness(30,10, 30, 0),
									Children = {
										titleLabel, resultsLabel, activity
									}
								}, new StackLayout()
								{
									Padding = 0, Spacing = 0,
									BackgroundColor = UI.LightGrey,
									Children =
									{
										new StackLayout()
										{
											Padding = 10,
											Children =
											{
												new CustomLabel(UI.Styles.LabelQuestionText){Text = "Use the option below to test the scan feature",VerticalOptions = LayoutOptions.Start}
											}
										}, new BoxView()
										{
											Color = UI.Highlight,
											HeightRequest = 1,
											HorizontalOptions = LayoutOptions.FillAndExpand
										}
									}
								},
								capture
							}
						}
					},
					new BoxView()
					{
						Color = Color.Transparent,
						HeightRequest = 0,
						VerticalOptions = LayoutOptions.EndAndExpand
					},
					close
				}
			};


			Appearing += async (sender, args) =>
			{
				if (initialRun)
				{
					return;
				}
				initialRun = true;
				titleLabel.Text = "Checking barcode detection...";
				activity.IsVisible = true;
				capture.IsVisible = false;
				resultsLabel.IsVisible = false;
				initialRun = true;
				// Uses App.DeviceInfo when it is set, otherwise resolves the device helper through
				// DependencyService.
				var test = await (App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>()).ScanTest();
				activity.IsVisible = false;
				capture.IsVisible = true;
				titleLabel.Text = "Barcode detection results:";
				resultsLabel.IsVisible = true;
				resultsLabel.Text = test.result_string;
				try
				{
					// Any upload exception is caught and ignored, so the results already on screen
					// stay as they are.
					await S3Utilities.UploadScanDiagnostics(test);
				} catch (Exception)
				{

				}
		  };
		}
	}
}
