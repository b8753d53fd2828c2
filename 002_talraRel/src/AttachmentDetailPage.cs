/*
 * Shows one attachment in a web view, choosing what to load from the platform, the connection
 * state and whether the file is saved locally. The constructor builds toolbar share and print
 * actions, an error panel, an open-file panel, the web view and optional print markers, then
 * starts LoadContent. LoadContent awaits a connectivity check and either hands Android cases to
 * DisplayAndroidAttachment or sets the web view source itself. Both panels start hidden, and
 * whichever path finds that the web view cannot show the file makes one of them visible.
 */
using System;
using Xamarin.Forms;
using PCLStorage;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.IO;
using Plugin.Toasts;

namespace talraRel
{
	public class AttachmentDetailPage : CustomPage
    {
		/// <summary>
		/// Hidden message panel, made visible when the attachment can be neither loaded online nor
		/// found locally.
		/// </summary>
		StackLayout errorView;
		/// <summary>
		/// Hidden panel with an OPEN FILE button, shown when a saved file should be opened by
		/// another app instead of in the web view.
		/// </summary>
		StackLayout androidLocalFileMessage;
        /// <summary>
        /// Assigned by LoadContent only on its non-Android path; the open-file button reads it to
        /// choose between the online viewer and the error panel.
        /// </summary>
        bool connected;
        DocumentWebView webview;
        /// <summary>
        /// Resolved once per page; sharing, printing, the printability check and opening files all
        /// go through this helper.
        /// </summary>
        IShareHelper shareHelper = DependencyService.Get<IShareHelper>();

        public AttachmentDetailPage(AttachmentModel attachment, string survey_id = null)
		{
			Title = attachment.title;

            this.ToolbarItems.Add(new ToolbarItem
            {
                Icon = "share.png",
                Command = new Command(() => {
                    TrackingHelper.TrackEvent("AttachmentDetailPage", "Share", "Attachment", new Dictionary<string, string> { { "attachment_title", attachment.title }, { "survey_id", survey_id } });
                    shareHelper.Share(attachment);
                }),
            });

            // The print action is offered only for attachments that are neither audio nor video
            // and that the helper reports as printable.
            if (!attachment.is_audio && !attachment.is_video && shareHelper.IsPrintable(attachment))
            {
				this.ToolbarItems.Add(new ToolbarItem
				{
                    Icon = "ic_print_white_24dp.png",
					Command = new Command(async () => {
                        var success = shareHelper.Print(attachment);

                        // On failure the user may choose to open the web app: Android opens the
                        // link through Device.OpenUri, while other platforms use App.DeviceInfo
                        // and do nothing if that is null.
                        if (!success)
                        {
                            var okay = await DisplayAlert("Problem Printing", "An issue occurred while attempting to prepare this attachment for printing. \n\nDid you know that you can view and print all of your attachments from http://app.fieldforms.example?", "Take Me There", "Close");
                            if (okay)
                            {
                                var uri = new Uri("https://app.fieldforms.example");
                                if (App.IsAndroid)
                                {
                                    Device.OpenUri(uri);
                                }
                                else
                                {
                                    App.DeviceInfo?.OpenUri(uri);
                                }
                            }
                        }
                        else
                        {
                            TrackingHelper.TrackEvent("AttachmentDetailPage", "Print", "Attachment", new Dictionary<string, string> { { "attachment_title", attachment.title }, { "survey_id", survey_id } });
                        }
					}),
				});
            }

            errorView = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.White,
                Spacing = 0,
                Padding = new Thickness(10),
                Children = {
					new CustomLabel(UI.Styles.LabelSurveyTitle) {
						Text = "The file was found not found on the device (or no app was available to open it) and the device is not connected to the Internet.\n\nPlease check connection and try again."
					}
				},
                IsVisible = false
            };

			androidLocalFileMessage = new StackLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = UI.White,
				Spacing = 10,
				Padding = new Thickness(10),
				Children = {
					new CustomLabel(UI.Styles.LabelSurveyTitle) {
						Text = "This file is saved locally on the device. You can open and view the file by tapping the button below."
					},
					new CustomButton {
                        Text = "OPEN FILE",
						IsBanner=true,
						Command = new Command(() => {
                            if (Utilities.IsValid(attachment.local_url))
                            {
                                var fileOpened = shareHelper.OpenFileIntent(Regex.Replace(attachment.local_url, @"^file:\/\/", ""));
                                // If no app opened the file, the online viewer is tried when
                                // connected; otherwise the error panel replaces this panel.
                                if (!fileOpened)
                                {
                                    //File not opened successfully, fall back to webview if possible
                                    if (connected)
                                    {
                                         //uses Google docs to lighten attachment type load
                                        webview.Source = new UrlWebViewSource { Url = "https://docs.google.com/gview?embedded=true&url=" + Uri.EscapeDataString(attachment.url ?? "") };
                                    }
                                    else
                                    {
                                        errorView.IsVisible = true;
			                            androidLocalFileMessage.IsVisible = false;
                                    }
                                }
                            }
						})
					}
                },
				IsVisible = false
			};

			webview = new DocumentWebView
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = Color.White
			};

			// Child order sets the layout: error panel, open-file panel, web view, with any print
			// marker and Print button appended below.
			StackLayout stackLayout = new StackLayout
			{
				Padding = 10,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Children = { errorView, androidLocalFileMessage, webview }
			};

			if (attachment.printing_required)
			{
				stackLayout.Children.Add(new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
					VerticalOptions = LayoutOptions.Fill,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    Spacing = 6f,
					Padding = new Thickness(0),
					Children = { 
						new Image { Source = ImageSource.FromFile("printing_icon.png"), HeightRequest=14, WidthRequest=14, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center }, 
						new CustomLabel(UI.Styles.LabelPlaceStatus) { 
							TextColor = UI.Highlight, 
							HorizontalOptions = LayoutOptions.Start, 
							HorizontalTextAlignment = TextAlignment.Start, 
							VerticalTextAlignment = TextAlignment.Center,
							VerticalOptions = LayoutOptions.Center,
							FontSize = 12,
							Text = "Printing Required"
						}
				}});
			}

			// The in-page Print button requires both a print requirement and a local copy, and is
			// limited to images, PDFs and Microsoft documents.
			if (attachment.printing_required && attachment.is_saved_locally)
			{
				if (attachment.is_image || attachment.is_pdf || attachment.is_microsoft_doc)
				{
                    stackLayout.Children.Add(new CustomButton
					{
						Text = "Print",
						VerticalOptions = LayoutOptions.Fill,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						IsBanner = true,
						Command = new Command(async () => {
							// The popup is shown and then awaited through its Task, so the command
							// finishes only when the popup completes.
							var popup = new PrintPopup(this, attachment, survey_id);
							ShowPopup(popup);
							await popup.Task;
						})
					});
				}
			}

			Content = stackLayout;

            // Not awaited: the constructor returns before any source is chosen.
            LoadContent(attachment);
        }

        /// <summary>
        /// Async void, so exceptions cannot reach the caller; the catch below logs them as a
        /// warning, clears the web view and shows an error toast for eight seconds.
        /// </summary>
        async void LoadContent(AttachmentModel attachment)
		{
            try
            {
                var connected = await App.Api.IsConnected();
                if (connected)
                {
				    if (App.IsAndroid)
				    {
					    DisplayAndroidAttachment(attachment, true);
				    }
				    else
				    {

					    this.connected = true;
					    //If they aren't saved yet, show google docs for that content type
					    if (!attachment.is_saved_locally)
					    {
                            // Within this branch App.IsAndroid is false, so the expression
                            // resolves to the remote attachment.url.
                            webview.Source = new UrlWebViewSource { Url = App.IsAndroid && !attachment.url.isImage() ? "https://docs.google.com/gview?embedded=true&url=" + attachment.url : attachment.url };
					    }
					    else
					    {
						    //Images can still be opened locally still(iOS)
						    if (attachment.url.isImage() || !App.IsAndroid)
						    {
							    var url = attachment.local_url != null ? (!App.IsAndroid && !attachment.local_url.Contains("file://") ? "file://" + FileSystem.Current.LocalStorage.Path + attachment.local_url : attachment.local_url) : attachment.url;
							    webview.Source = new UrlWebViewSource { Url = url };
						    }
						    else if (App.IsAndroid)
						    {
							    //File is saved locally but Android cant open it
							    androidLocalFileMessage.IsVisible = true;
						    }
					    }
				    }
                }
                else
                {
					if (App.IsAndroid)
					{
						DisplayAndroidAttachment(attachment, false);
					}
					else
					{
						this.connected = false;
						//First check if they are not saved, show error
						if (!attachment.is_saved_locally)
						{
							errorView.IsVisible = true;
						}
						else
						{
							//Images can still be opened locally still(iOS)
							if (attachment.url.isImage() || !App.IsAndroid)
							{
								// Offline there is no remote fallback, so a null local_url leaves
								// the source empty and shows the error panel.
								var url = "";
								if (attachment.local_url != null)
								{
									url = !App.IsAndroid && !attachment.local_url.Contains("file://") ? "file://" + FileSystem.Current.LocalStorage.Path + attachment.local_url : attachment.local_url;
								}
								else
								{
									url = "";
									errorView.IsVisible = true;
								}
								webview.Source = new UrlWebViewSource { Url = url };
							}
							else if (App.IsAndroid)
							{
								//File is saved locally but Android cant open it
								androidLocalFileMessage.IsVisible = true;
							}
						}
					}
				}
            }
            catch (Exception e)
            {
                // Wraps the original error for context and tracks it together with both urls and
                // the saved flag; the null-conditional access yields null values instead of
                // throwing if attachment is null.
                var exception = new Exception("Error attempting to set AttachmentDetailPage webview source", e);
                TrackingHelper.TrackHandledException(exception, new Dictionary<string, string> { { "url", attachment?.url }, { "local_url", attachment?.local_url }, { "saved_locally", attachment?.is_saved_locally.ToString() } }, TrackingHelper.ExceptionSeverity.WARNING);
                webview.Source = new UrlWebViewSource { Url = "" };
                DependencyService.Get<IToastNotificator>()?.Notify(ToastNotificationType.Error, "Error", "There was an error attempting to load this attachment. Please check your connection, refresh the project list, and try again.", TimeSpan.FromSeconds(8));
            }
		}

		/// <summary>
		/// Chooses the Android source by media type: video and audio are wrapped in minimal HTML5
		/// player pages, images load by url, and other files go through the Google Docs viewer when
		/// online or the open-file panel when offline.
		/// </summary>
		void DisplayAndroidAttachment(AttachmentModel attachment, bool isConnected)
		{
			if (isConnected)
			{
				if (attachment.is_video)
				{
					webview.Source = new HtmlWebViewSource { Html = string.Format("<html><body><video controls><source src=\"{0}\" /></video></body></html>", attachment.url) };
				}
				else if (attachment.is_audio)
				{
					webview.Source = new HtmlWebViewSource { Html = string.Format("<html><body><audio controls><source src=\"{0}\" /></audio></body></html>", attachment.url) };
				}
				else if (attachment.is_image)
				{
					webview.Source = new UrlWebViewSource { Url = attachment.url };
				}
				else
				{
					// The remote url is percent-encoded so it stays a single query parameter, e.g.
					// "a b.pdf" becomes "a%20b.pdf"; a null url gives an empty parameter.
					webview.Source = new UrlWebViewSource { Url = "https://docs.google.com/gview?embedded=true&url=" + Uri.EscapeDataString(attachment.url ?? "") };
				}
			}
			else
			{
				// Offline, only a local copy can be shown; without one, the open-file panel is
				// hidden and the error panel is shown.
				if (attachment.is_saved_locally)
				{
					if (attachment.is_video)
					{
						webview.Source = new HtmlWebViewSource { Html = string.Format("<html><body><video controls><source src=\"{0}\" /></video></body></html>", attachment.local_url) };
					}
					else if (attachment.is_audio)
					{
						webview.Source = new HtmlWebViewSource { Html = string.Format("<html><body><audio controls><source src=\"{0}\" /></audio></body></html>", attachment.local_url) };
					}
					else if (attachment.is_image)
					{
						webview.Source = new UrlWebViewSource { Url = attachment.local_url };
					}
					else
					{
						androidLocalFileMessage.IsVisible = true;
					}
				}
				else
				{
					androidLocalFileMessage.IsVisible = false;
					errorView.IsVisible = true;
				}
			}
		}
    }
}
