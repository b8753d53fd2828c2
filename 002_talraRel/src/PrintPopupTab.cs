/*
 * Builds a tab for printing one attachment. It holds a direct print button, an explanatory label,
 * a button that shows nearby print locations on a map, and a button that emails the attachment to
 * an external print service. The inherited Close button follows these. Platform work goes through
 * the IShareHelper dependency service, which is resolved once and captured by the button commands.
 * Successful direct prints and error-free emails are both reported through TrackingHelper with the
 * attachment title and survey id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Survey.Helper;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
namespace talraRel 
{ 
    public class PrintPopupTab : SimplePopupTab
    {

        /// <summary>
        /// Passes a null title, and the close action is included by default, so the inherited Close
        /// button appears.
        /// </summary>
        public PrintPopupTab(CustomPage page, AttachmentModel attachment, string survey_id) : base(page, null) 
        {
            
            // Resolved once here; the commands below capture this instance.
            var sharehelper = DependencyService.Get<IShareHelper>();
            // Hidden for audio and video attachments and for anything the share helper reports as
            // not printable.
            CustomButton printButton = new CustomButton
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Text = "Tap to Print",
                Margin = new Thickness(0, 10, 0, 0),
                IsBanner = true,
                IsVisible = !attachment.is_audio && !attachment.is_video && sharehelper.IsPrintable(attachment),
                Command = new Command(async (obj) =>
                    {
                        // When Print returns false, the user is offered the web portal instead and
                        // nothing is tracked.
                        if(!sharehelper.Print(attachment))
                        {
                            if(await page.DisplayAlert("Problem Printing", "An issue occurred while attempting to prepare this attachment for printing. \n\nDid you know that you can view and print all of your attachments from http://app.portal.example?", "Take Me There", "Close"))
                            {
                                Uri uri = new Uri("https://app.portal.example");
                                // Android opens the link through Xamarin.Forms; other platforms
                                // use App.DeviceInfo, and the call is skipped if that is null.
                                if(App.IsAndroid)
                                {
                                    Device.OpenUri(uri);
                                } else {
                                    App.DeviceInfo?.OpenUri(uri);
                                }
                            }
                        } else {
                            // Tracked only when Print reported success.
                            TrackingHelper.TrackEvent("FedexPrint", "Print", "Attachment", new Dictionary<string,string> {
                                {"attachment_title",attachment.title},
                                {"survey_id", survey_id}
                            });                               
                        }
                    })
            };


            Children.Add(printButton);
            // Explains the email-to-print option offered by the button below; the text should stay
            // in step with that button's label and recipient.
            var fedexLabel = new CustomLabel(NamedSize.Medium)
            {
                Margin = new Thickness(10, 0),
                Text = "If you are unable to print this attachment from home, you can print to a local FedEx/Kinko's printing center by tapping the \"Print to FedEx\" button below.\n\nThis will send the attachment via email to printandgo@fedex.com. Once sent, you should receive an email confirming the upload and giving a retrieval code that can be used to print the file at any FedEx/Kinko's printing center location.\n\nPlease note that you will be responsible for any FedEx printing service costs.\n\nFor more information, you can visit http://www.fedex.com/us/office/printandgo.html.",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            Children.Add(fedexLabel);
            CustomButton mapButton = new CustomButton
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Text = "View FedEx Locations Nearby",
                IsBanner = true,
                Command = new Command(async (obj) =>
                    {
                        // Converts the app's stored position to a maps position and searches for
                        // nearby print locations around it.
                        await Utilities.ShowNearby(Utilities.ToMapsPosition(App.Position), "FedEx Office Print", page);
                    })
            };

            Children.Add(mapButton);
            CustomButton fedexButton = new CustomButton
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Text = "Print to FedEx",
                IsBanner = true,
                Command = new Command(async (obj) =>
                    {
                        // ShareEmail returns an error message string, and a value that
                        // Utilities.IsValid accepts is treated as an error to show.
                        var error = sharehelper.ShareEmail(attachment, "FedEx Print", new List<string>{"printandgo@fedex.com"});
                        // The alert needs a page; in every other case the send is tracked.
                        if (Utilities.IsValid(error) && page != null)
                        { 
                                await page.DisplayAlert("Attachment Error", error, "Okay");
                        } else {
                            TrackingHelper.TrackEvent("FedexPrint", "Print", "Attachment", new Dictionary<string,string> {
                                {"attachment_title",attachment.title},
                                {"survey_id", survey_id}
                            });                               
                        }
                    })
            };


            Children.Add(fedexButton);
            // Must run after the children above so the separator and Close button are appended at
            // the bottom.
            UpdateLayout();
        }
    }
}
