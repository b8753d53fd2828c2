/*
 * Lets a respondent collect a set of barcodes for a question, stored in question.barcode_list. The
 * scan button pushes BarcodeCapturePage with this object as its callback. Each scan batch comes
 * back through OnBarcodeScan, which merges the codes with AddBarcodes, raises OnValueChanged and
 * refreshes the count label. The clear button asks for confirmation, deletes any saved barcode
 * images from local storage and then empties the list. The view button shows the stored list in a
 * popup. Validation accepts any state, including an empty list.
 */
using System;

using Xamarin.Forms;
using System.Threading.Tasks;
using PCLStorage;
using System.Collections.Generic;
using Plugin.Connectivity;
using Survey.Helper;
using talraRel.Controls;
using System.Linq;
using CarouselView.FormsPlugin.Abstractions;

namespace talraRel
{
    public class _Question_barcode : StackLayout, talraRel.Controls.IBarcodeScanCallback, IQuestionView
    {
        public QuestionModel question;
        private Page page;
        public PlaceModel place;
        public InventoryItemModel item;
        private SurveyModel survey;
        private CustomLabel captureLabel;
        public event EventHandler OnRequestFocusNext;
        public event App.EmptyHandler OnValueChanged;
        /// <summary>
        /// Last code of the most recent non-empty batch, used to tell a fresh repeat from the same
        /// code reported again.
        /// </summary>
        BarcodeAnswer lastBarcode;
        /// <summary>
        /// Set by AddBarcodes: emptied when the list grows, and set to a message when a known code
        /// is scanned again.
        /// </summary>
        public string noticeText { get; private set; }

        public string UniqueCaptureString => $"Unique barcodes captured: {UniqueCount}";
        public int UniqueCount
        {
            get
            {
                // Counts as zero when either the question or its list is null.
                return question?.barcode_list?.Count ?? 0;
            }
        }

        public string question_id
        {
            get
            {
                return this.question?._id;
            }
        }
        public string place_id
        {
            get
            {
                return this.place?._id;
            }
        }

        public _Question_barcode(QuestionModel question, Page page, SurveyModel survey, InventoryItemModel item = null) : base()
        {
            this.question = question;
            this.page = page;
            this.survey = survey;
            this.place = survey?.place;
            this.item = item;

            var scanButton = new CustomButton
            {
                Text = "Scan Barcodes",
                BackgroundColor = Color.Transparent,
                BorderColor = UI.Black,
                BorderWidth = 1,
                BorderRadius = App.IsAndroid ? 1 : 0,
                TextColor = UI.Black,
                CommandParameter = true,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
            };
            var clearButton = new CustomButton
            {
                Text = "Clear Barcodes",
                BackgroundColor = Color.Transparent,
                BorderColor = UI.Black,
                BorderWidth = 1,
                BorderRadius = App.IsAndroid ? 1 : 0,
                TextColor = UI.Black,
                CommandParameter = true,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
                Command = new Command(async () =>
                {
                    // Without a page, or with nothing stored, the confirmation is skipped and
                    // confirm stays false, so nothing is cleared.
                    bool confirm = page != null && UniqueCount > 0;
                    if (confirm)
                    {
                        confirm = await page.DisplayAlert($"Clear {UniqueCount} barcodes?", "", "Yes", "No");
                    }
                    if (confirm)
                    {
                        if (this.question?.barcode_list != null)
                        {
                            // Only entries that carry an image name have a file to remove.
                            var file_names = this.question.barcode_list.Where(x => !string.IsNullOrEmpty(x?.image_name)).Select(x => x.image_name).ToList();
                            if (file_names.HasItems())
                            {
                                var deletedCount = 0;
                                foreach (var file_name in file_names)
                                {
                                    // Each file is deleted in turn; a failed deletion does not
                                    // stop the loop or the clear.
                                    if (await DeleteImage(file_name))
                                    {
                                        deletedCount += 1;
                                    }
                                }
                            }
                            // The list is emptied whatever the deletion results were, and the
                            // label then shows zero.
                            this.question.barcode_list.Clear();
                            UpdateCaptureText();
                        }
                    }
                })
            };

            var viewBarcodesButton = new CustomButton
            {
                Text = "View Scanned Barcodes",
                BackgroundColor = Color.Transparent,
                BorderColor = UI.Black,
                BorderWidth = 1,
                BorderRadius = App.IsAndroid ? 1 : 0,
                TextColor = UI.Black,
                CommandParameter = true,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
                Command = new Command(async () =>
                {
                    // The popup needs CustomPage.ShowPopup; with any other page type the button
                    // does nothing. The command waits until the popup's task completes.
                    if (this.page != null && this.page is CustomPage)
                    {
                        var p = this.page as CustomPage;
                        var popup = new ScannedBarcodesPopup(p, this.question);
                        p.ShowPopup(popup);
                        await popup.Task;
                    }
                })
            };


            scanButton.Command = new Command(async () =>
            {
                // Disabled while the capture page is pushed, so repeated taps cannot stack pages.
                // Exceptions from the push are ignored, and finally always re-enables the button.
                scanButton.IsEnabled = false;
                try
                {
                    await Navigation.PushAsync(new BarcodeCapturePage(this, this), App.ShouldAnimate);
                }
                catch (Exception)
                {

                }
                finally
                {
                    if (scanButton != null)
                    {
                        scanButton.IsEnabled = true;
                    }
                }
            });

            var scanLayout = new StackLayout
            {
                Padding = new Thickness(10, 0),
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    scanButton,
                    viewBarcodesButton,
                    clearButton,
                }
            };

            captureLabel = new CustomLabel(UI.Styles.LabelPlaceTime)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = UI.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 14,
            };
            // Shows the count already stored on the question when the view is built.
            UpdateCaptureText();


            this.Children.Add(new StackLayout
            {
                Padding = new Thickness(10, 6, 10, 10),
                Spacing = 16,
                Children =
                {
                    new StackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            captureLabel,
                            scanLayout,
                        }
                    },
                    new BoxView
                    {
                        Style = UI.Styles.BorderLightH,
                        WidthRequest = 100,
                        HorizontalOptions = LayoutOptions.Center,
                    },
                }

            });

            var stackInfo = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
            };

            this.Children.Add(stackInfo);
        }

        public void DisposeQuestion()
        {
        }

        public string GetLinearInvalidMessage()
        {
            return "";
        }

        public bool HasValidAnswer()
        {
            return true;
        }
        /// <summary>
        /// A null session passes null to AddBarcodes, which then returns without change, but
        /// OnValueChanged is still raised.
        /// </summary>
        public void OnBarcodeScan(Controls.SurveyScanSession scan)
        {
            AddBarcodes(scan?.NewlyRecognizedCodes);
            OnValueChanged?.Invoke();
            UpdateCaptureText();
        }
        public void AddBarcodes(IEnumerable<Controls.SurveyBarcode> scans)
        {
            if (!scans.HasItems()) return;

            // A missing stored list is treated as empty; in that case the merged list is written
            // back to the question at the end.
            var current_scans = question?.barcode_list ?? new List<BarcodeAnswer>();
            var currentScanIds = current_scans?.Select(x => x?.data).ToList();
            var barcode_list = scans.Select(x => x.AsBarcodeAnswer).ToList();

            var newScanIds = barcode_list?.Select(x => x.data).ToList();
            // The last code in the batch drives the repeat-scan notice below.
            var currentScan = barcode_list?.LastOrDefault();
            // Entries found on only one side: stored codes not
            // rescanned plus scanned codes not yet stored.
            var unmatchedBarcodes = current_scans.Where(x => !newScanIds.Contains(x?.data)).Concat(barcode_list.Where(x => !currentScanIds.Contains(x.data))).ToList();
            // Stored entries that the batch saw again; each keeps one copy in the result.
            var duplicateBarcodes = current_scans.Where(x => newScanIds.Contains(x?.data));
            var newDuplicatesToAdd = new List<BarcodeAnswer>();
            foreach (var duplicateScan in duplicateBarcodes)
            {
                // The copy with the higher TotalTextValue is kept; on a tie, the stored entry
                // stays. Example: stored A,B and batch B,C give unmatched [A,C] and duplicates
                // [B], so the result is [A,C,B]. Its count of 3 is greater than 2, so the device
                // vibrates.
                int duplicateSharpness = duplicateScan.TotalTextValue;
                var scannedBarcode = barcode_list.FirstOrDefault(x => x.data == duplicateScan.data);
                if (scannedBarcode != null && scannedBarcode.TotalTextValue > duplicateSharpness)
                {
                    scannedBarcode.image_name = duplicateScan.image_name;
                    // Keeping the stored image name means Clear can still find and delete that
                    // file.
                    newDuplicatesToAdd.Add(scannedBarcode);//take the new scan because its better quality but keep the previous image name
                }
                else
                {
                    newDuplicatesToAdd.Add(duplicateScan);
                }
            }
            // Order is not preserved: unmatched entries come first and re-seen entries go to the
            // end.
            var newBarcodeList = unmatchedBarcodes.Concat(newDuplicatesToAdd).ToList();
            // && binds tighter than ||, so this is true when the batch has a last code and either
            // no earlier code exists or the earlier code differs. Scanning B twice in a row gives
            // false the second time.
            bool uniqueScanAchieved = currentScan != null && lastBarcode == null || (currentScan != null && lastBarcode != null && currentScan.data != lastBarcode.data);
            // Growth means at least one new code, so the notice is cleared.
            if (newBarcodeList.Count > current_scans.Count)
            {
                App.DeviceInfo?.Vibrate(50);
                noticeText = "";
            }
            else if (newScanIds.HasItems() && uniqueScanAchieved)
            {
                // No growth but a different code than last time: an item already in the list was
                // rescanned.
                App.DeviceInfo?.Vibrate(50);
                noticeText = $"\nItem previously scanned.";
            }
            // The earlier code is kept when the batch yields no last entry.
            lastBarcode = currentScan ?? lastBarcode;
            if (question != null)
            {
                // The list is replaced rather than changed in place, so holders of the old list
                // reference do not see the merge.
                question.barcode_list = newBarcodeList;
            }
        }

        public void RequestFocus()
        {
        }

        void UpdateCaptureText()
        {
            if (captureLabel != null)
            {
                captureLabel.Text = $"{UniqueCaptureString}";
            }
        }

        public delegate void BoolHandler(bool changed);
        /// <summary>
        /// Returns true only when the file exists in local storage and DeleteAsync completes. Any
        /// exception is reported as a warning with the file name, or "unknown" if the file was
        /// never opened, and the result is false.
        /// </summary>
        async Task<bool> DeleteImage(string file_name)
        {
            bool deleted = false;
            string name = "unknown";
            try
            {
                var folder = PCLStorage.FileSystem.Current.LocalStorage;
                var file_exists = await folder.CheckExistsAsync(file_name);
                if (file_exists == ExistenceCheckResult.FileExists)
                {
                    var file = await folder.GetFileAsync(file_name);
                    name = file?.Name;
                    await file.DeleteAsync();
                    deleted = true;
                }
            }
            catch (Exception ex)
            {
                TrackingHelper.TrackHandledException(new Exception("Failed deleting file", ex), new Dictionary<string, string>() { { "call", "barcode_image_clear" }, { "file", name } }, TrackingHelper.ExceptionSeverity.WARNING);
            }
            return deleted;
        }
    }
}
