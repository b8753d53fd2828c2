/*
 * Shows a barcode scanner that fills the page, a label summarising what the question view has
 * captured, and a DONE button. Scanning starts each time the page appears, using settings built
 * from the question view's question, place and item. It stops when the page disappears. The label
 * follows the question view's OnValueChanged event only while the page is shown: the handler is
 * added on appear and removed on disappear. The control's Close event pops the page.
 */
using System;

using Xamarin.Forms;

namespace talraRel
{
    public class BarcodeCapturePage : CustomPage
    {
        /// <summary>
        /// Built once in the constructor; its barcodeView is null-checked before every start or
        /// stop, since scanning can only be requested through it.
        /// </summary>
        private talraRel.Controls.BarcodeControl barcodeControl;
        private CustomLabel scanLabel;

        private _Question_barcode questionView;

        private int lastCaptureCount;

        public BarcodeCapturePage(talraRel.Controls.IBarcodeScanCallback callback, _Question_barcode questionView)
        {
            Title = "Barcode Scan";
            this.questionView = questionView;

            // The caller's callback goes straight to the control; this page keeps no reference to
            // it.
            barcodeControl = new talraRel.Controls.BarcodeControl(callback)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                scanType = talraRel.Controls.BarcodeScanType.Single
            };
            // Lets the control close the page itself, for example from its own UI, through
            // BarcodeControl_Close.
            barcodeControl.Close += BarcodeControl_Close;

            scanLabel = new CustomLabel(NamedSize.Medium)
            {
                TextColor = UI.White,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 20
            };

            var margining = 0;
            var doneButton = new CustomButton
            {
                Margin = margining,
                Text = "DONE",
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
                Command = new Command(async () =>
                {
                    await PopAsync();
                })
            };

            var absoluteLayout = new AbsoluteLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // Only on iOS does the scanner get proportional bounds (0,0,1,1), so it covers the
            // whole AbsoluteLayout; other platforms add it with default bounds.
            if (App.IsIos)
            {
                AbsoluteLayout.SetLayoutFlags(barcodeControl, AbsoluteLayoutFlags.SizeProportional);
                AbsoluteLayout.SetLayoutBounds(barcodeControl, new Rectangle(0, 0, 1, 1));
            }
            absoluteLayout.Children.Add(barcodeControl);

            AbsoluteLayout.SetLayoutFlags(scanLabel, AbsoluteLayoutFlags.PositionProportional);

            // The label is centred horizontally (0.5) at 85% of the layout height when DeviceInfo
            // reports an iPhone X and at 90% otherwise; a null DeviceInfo counts as not an iPhone
            // X.
            AbsoluteLayout.SetLayoutBounds(scanLabel, new Rectangle(0.5, (App.IsIos && App.DeviceInfo?.IsiPhoneX() == true)? 0.85 : 0.90, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            absoluteLayout.Children.Add(scanLabel);

            Content = new StackLayout
            {
                Padding = 0,
                Spacing = 0,
                Children =
                {
                    absoluteLayout,
                    doneButton
                }
            };

            // Fills the label once before the page first appears, because the change handler is
            // only attached in Appearing.
            OnCaptureChanged();

            Appearing += (object sender, EventArgs args) => {
                if (barcodeControl?.barcodeView != null)
                {
                    // Without a question, image and text capture are off and the quality defaults
                    // apply: 0.5 photo, 0.6 iOS JPEG, 0.9 Android.
                    var scanSettings = new talraRel.Controls.BarcodeScanSettings
                    {
                        capture_image = questionView?.question?.enable_barcode_photo ?? false,
                        capture_text = questionView?.question?.enable_barcode_ocr ?? false,
                        assignment_id = questionView?.place?.assignment_id,
                        question_id = questionView?.question_id,
                        product_id = questionView?.item?._id,
                        photo_quality_float = questionView?.question?.photo_quality_float ?? 0.5f,
                        jpeg_quality_ios = questionView?.question?.jpeg_quality_ios ?? 0.6f,
                        jpeg_quality_android = questionView?.question?.PhotoScale ?? 0.9f
                    };
                    barcodeControl.barcodeView.RequestStartScan(scanSettings);
                }
                // Each appearance adds one handler and each disappearance removes one, so repeated
                // show/hide cycles never stack handlers.
                if (questionView != null) {
                    questionView.OnValueChanged += OnCaptureChanged;
                }
            };

            Disappearing += (object sender, EventArgs args) => {
                // Stop is requested only while a scan is running.
                if (barcodeControl?.barcodeView != null && barcodeControl.barcodeView.IsScanning())
                {
                    barcodeControl.barcodeView.RequestStopScan();
                }
                if (questionView != null) {
                    questionView.OnValueChanged -= OnCaptureChanged;
                }
            };
        }

        void OnCaptureChanged() {
            // The label is the unique-capture summary followed directly by the notice text, with
            // no separator.
            if (scanLabel != null && questionView != null) {
                // UI Update - Has # of barcodes
                scanLabel.Text = string.Format("{0}{1}", questionView.UniqueCaptureString, questionView.noticeText);

                lastCaptureCount = questionView.UniqueCount;
            }
        }

        void BarcodeControl_Close()
        {
            try
            {
                // Popping happens only while the page is still attached; the navigation call is
                // not awaited, and exceptions thrown here are logged as warnings instead of
                // propagating.
                if (Parent != null)
                {
                    Navigation.PopAsync(App.ShouldAnimate);
                }
            } catch(Exception exc)
            {
                TrackingHelper.TrackHandledException(exc, TrackingHelper.ExceptionSeverity.WARNING);
            }
        }
    }
}
