/*
 * Renders a survey photo question as capture buttons above a grid of thumbnail previews, two per
 * row, and keeps the question's images_list in step with the files in local storage. A tap goes
 * through a guarded command into the platform image helper. Its callbacks (single, multi,
 * panorama, library) feed AddImage or AddImagesAndBarcodes, which write resized copies and "min-"
 * prefixed thumbnails, replace images_list, raise OnValueChanged and call Draw. Draw builds or
 * reuses cached thumbnail views on the main thread; deletion removes one preview and
 * AdjustPreviews closes the gap. captureInProgress is set when a capture starts and cleared by
 * each result callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using talraRel.Controls;
using PCLStorage;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Implements each capture callback interface so the image helper can hand results straight
    /// back to this view. The same instance is also passed to ImagePage and ShowFullSizeView as
    /// their callback.
    /// </summary>
    public class _Question_photo : StackLayout, IChooseImageCallback, IQuestionView, ITakeImageCallback, ITakePanoramicCallback, ImagePage.IImagePageCallback, ITakeMultiImageCallback
    {
        private const int VIEW_HEIGHT = 150;
        /// <summary>
        /// Maximum number of previews per horizontal row; AdjustPreviews treats a row holding fewer
        /// than this as having room.
        /// </summary>
        private const int HORIZONTAL_PREVIEW_COUNT = 2;
        /// <summary>
        /// Width and height requested for each preview image.
        /// </summary>
        private const int PREVIEW_SIZE = 160;

        /// <summary>
        /// These values are compared against Settings.PreferredCameraType to choose between single
        /// and multiple capture.
        /// </summary>
        public const string KEY_DEFAULT_CAPTURE = "default_capture";
        public const string KEY_SINGLE_CAPTURE = "single_capture";
        public const string KEY_MULTIPLE_CAPTURE = "multiple_capture";

        /// <summary>
        /// Edge length passed to AutoScale for Android thumbnails, as both the width and height
        /// bound; other platforms use 240.
        /// </summary>
        public const int ANDROID_THUMBNAIL_SIZE = 360;

        private QuestionModel question;
        private Page page;

        /// <summary>
        /// Multiple capture is chosen when the user setting forces it, or when the question allows
        /// multiple responses and the setting does not force single capture. Example: setting
        /// "default_capture" with multiple_response true gives true; setting "single_capture" gives
        /// false whatever the question says.
        /// </summary>
        private bool UseMultipleCapture => talraRel.Helpers.Settings.PreferredCameraType == KEY_MULTIPLE_CAPTURE || (question != null && question.multiple_response && talraRel.Helpers.Settings.PreferredCameraType != KEY_SINGLE_CAPTURE);

        private PlaceModel place;
        private SurveyModel survey;

        /// <summary>
        /// Platform image helper resolved once per view; every capture, resize and thumbnail step
        /// goes through it.
        /// </summary>
        private IImageHelper imageHelper = DependencyService.Get<IImageHelper>();

        /// <summary>
        /// Holds the preview rows and the empty-state placeholder, below the capture controls.
        /// </summary>
        private StackLayout stackLayout;
        /// <summary>
        /// Row that receives the next preview in Draw; null means Draw must start a new row.
        /// </summary>
        private StackLayout lastImageLayout;
        private ScrollView scrollView;
        private Image placeholderImage;
        /// <summary>
        /// Preview Image views keyed by "min-" plus the stored file name, so a redraw reuses an
        /// existing view instead of adding a duplicate.
        /// </summary>
        private Dictionary<string, Image> imageThumbnails = new Dictionary<string, Image>();
        /// <summary>
        /// Row that each preview currently sits in, so DeletePreview and AdjustPreviews can move or
        /// remove a preview without searching the layout.
        /// </summary>
        private Dictionary<Image, StackLayout> imageParents = new Dictionary<Image, StackLayout>();
        private PhotoThumbnailView thumbnailView;
        private CustomLabel captureLabel;

        /// <summary>
        /// Set by the capture command and passed to AutoScale on Android when the full image and
        /// thumbnail are written.
        /// </summary>
        private bool capturedUsingCamera;

        /// <summary>
        /// Blocks a second capture from starting while the camera or picker is still open;
        /// captureStartTime lets this block expire on Android after five seconds.
        /// </summary>
        private bool captureInProgress;
        private System.DateTime captureStartTime = System.DateTime.MinValue;

        public event System.EventHandler OnRequestFocusNext;
        public event App.EmptyHandler OnValueChanged;
        /// <summary>
        /// Offers a Library/Camera choice and runs AddImages; it is handed to the full-size viewer
        /// so images can be added from there.
        /// </summary>
        private System.Action addMore;

        public string QuestionName => question?.section_name;

        /// <summary>
        /// When restoreBundle names this question, it supplies multi-image results saved before the
        /// page was rebuilt.
        /// </summary>
        public _Question_photo(QuestionModel question, Page page, SurveyModel survey, PageData restoreBundle = null)
        {
            // Cancel, or dismissing the sheet, matches neither option, so nothing happens.
            addMore += async () =>
            {
                var imageSourceAction = await this.page.DisplayActionSheet("Add Images", "Cancel", null, "Library", "Camera");
                if (imageSourceAction == "Camera")
                    await AddImages(true);
                else if (imageSourceAction == "Library")
                    await AddImages(false);
            };
            this.question = question;
            this.page = page;
            this.survey = survey;
            // The place id goes into new file names ("na" when there is no place) and is passed to
            // the panorama and multi-image helpers.
            place = survey?.place;
            VerticalOptions = LayoutOptions.StartAndExpand;

            // One command serves both buttons; the parameter is true for Camera and false for
            // Library. Every early return below clears captureInProgress so the next tap is not
            // blocked.
            var callback = new Command<bool>(async (use_camera) =>
            {
                // On Android, while a capture is flagged in progress, taps are ignored until five
                // seconds after it started. Example: a capture started at t=0 s, so a tap at t=3 s
                // returns here. A tap at t=6 s goes on and restarts the timer, so a flag left set
                // does not lock the buttons for good.
                if (App.IsAndroid && captureInProgress)
                {
                    if (captureStartTime.AddSeconds(5).CompareTo(System.DateTime.UtcNow) > 0)
                        return;
                }

                captureInProgress = true;
                captureStartTime = System.DateTime.UtcNow;
                capturedUsingCamera = use_camera;

                TrackingHelper.TrackEvent("CaptureImage", new Dictionary<string, string>()
                {
                    {"UsingCamera", use_camera.ToString() }
                });

                // Panorama questions skip the library, storage and permission checks and go
                // straight to the helper. The result arrives in OnPanoramicSuccess,
                // OnPanoramicFailure or OnPanoramicCanceled.
                if (IsPanoQuestion())
                {
                    App.GAHelper?.TrackEvent("CaptureImage", "Panorama", "True");
                    imageHelper.TakePanoramicWithCallback(this, this.question._id, place?._id);
                }
                else
                {
                    if (!use_camera && QuestionPage.IsLibraryPickerDisabled())
                    {
                        await Compare.DisplayAlert(this.page, "Temporarily Disabled", "Sorry, the library feature is currently disabled for Android devices running 5.1+.", "Okay");
                        captureInProgress = false;
                        return;
                    }

                    // The low-storage warning stops capture only when DisplayAlert returns false;
                    // a true result falls through and capture continues.
                    if (App.DeviceInfo.IsLowOnStorage())
                    {
                        // This value only fills in the message text.
                        uint minStorageAvailableForImageMB = 100;
                        if (!await Compare.DisplayAlert(this.page, "Low Storage", $"Your phone storage is too low (less than {minStorageAvailableForImageMB:0.##}MB), please try to clear some storage space to avoid errors.", "Continue Anyways", "Okay", true, false))
                        {
                            captureInProgress = false;
                            return;
                        }
                    }

                    // Access is requested once here. If it is still denied, the user may open the
                    // app's permission settings, and capture stops either way.
                    if (!App.DeviceInfo.IsCameraAllowed())
                    {
                        var isAllowed = await App.DeviceInfo.RequestAccessToMedia();
                        if (!isAllowed)
                        {
                            if (await Compare.DisplayAlert(this.page, "Media Access Denied", "It looks like your device has not allowed acess to the Camera. Please enable access to the Camera from the Survey Merchandiser settings page.",
                                "Enable Now", "Cancel", true, true))
                            {
                                App.DeviceInfo.LaunchApplicationSettings(SettingsPageType.PERMISSIONS);
                            }
                            captureInProgress = false;
                            return;
                        }
                    }

                    await AddImages(use_camera);
                }
            });

            // Two equally wide buttons. When the picker is disabled, the Library button is greyed
            // but still sends false to the command, which then shows the disabled alert.
            var captureLayout = new StackLayout()
            {
                Padding = new Thickness(10, 0),
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new CustomButton()
                    {
                        // Panorama questions relabel the camera button; the same command handles
                        // it and branches on IsPanoQuestion.
                        Text                    = IsPanoQuestion() ? "Capture Panoramic" : "Camera",
                        BackgroundColor         = Color.Transparent,
                        BorderColor             = UI.Black,
                        BorderWidth             = 1,
                        BorderRadius            = App.IsAndroid ? 1 : 0,
                        TextColor               = UI.Black,
                        CommandParameter        = true,
                        Command                 = callback,
                        HorizontalOptions       = LayoutOptions.FillAndExpand,
                    },
                    new CustomButton()
                    {
                        Text                    = "Library",
                        BackgroundColor         = Color.Transparent,
                        BorderColor             = QuestionPage.IsLibraryPickerDisabled() ? UI.PlaceholderGrey : UI.Black,
                        BorderWidth             = 1,
                        BorderRadius            = App.IsAndroid ? 1 : 0,
                        TextColor               = QuestionPage.IsLibraryPickerDisabled() ? UI.PlaceholderGrey : UI.Black,
                        CommandParameter        = false,
                        Command                 = callback,
                        HorizontalOptions       = LayoutOptions.FillAndExpand,
                        IsVisible               = !IsPanoQuestion() && !this.question.disable_library_option && (App.User == null || !App.User.is_sketch)
                    }
                }
            };

            // Hint text above the buttons; UpdateCaptureText sets it, and it is refreshed at the
            // end of every Draw.
            captureLabel = new CustomLabel(UI.Styles.LabelPlaceTime)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = UI.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 14
            };
            UpdateCaptureText();

            var captureContent = new StackLayout()
            {
                Padding = new Thickness(10, 6, 10, 10),
                Spacing = 16,
                Children =
                {
                    new StackLayout(
                    )
                    {
                        Children =
                        {
                            captureLabel,
                            captureLayout
                        },
                        Spacing = 8
                    },
                    new BoxView()
                    {
                        Style                   = UI.Styles.BorderLightH,
                        WidthRequest            = 100,
                        HorizontalOptions       = LayoutOptions.Center,
                    }
                }
            };

            Children.Add(captureContent);

            stackLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand
            };
            Children.Add(stackLayout);

            // Restores a capture that finished while this view did not exist. The OS layer fills
            // pendingMedia. If the entry belongs to this question and has a path, the image is
            // added at once and the entry consumed; with no path yet, this view is registered to
            // receive the result when it arrives.
            if (App.DeviceInfo != null)
            {
                PendingMedia pendingMedia = new PendingMedia();
                App.DeviceInfo.NotifyOS(OSNotificationType.GET_PENDING_MEDIA, pendingMedia);

                if (pendingMedia.question_id == question._id)
                {
                    Log.Write("QuestionPhoto()-> Restored callbacks for question: {0}, current path: {1}", question._id, pendingMedia.image_path);
                    if (!string.IsNullOrEmpty(pendingMedia.image_path))
                    {
                        AddImage(pendingMedia.image_path, pendingMedia.captured_using_camera);
                        App.DeviceInfo.NotifyOS(OSNotificationType.CONSUME_PENDING_MEDIA, null);
                    }
                    else
                    {
                        imageHelper.SetChooseImageCallback(this);
                    }
                }
            }

            // The same restoration for multi-image capture, from a saved page bundle.
            // pending_images is nulled after use, so building the view again from the same bundle
            // does not add the files twice.
            if (!string.IsNullOrEmpty(restoreBundle?.question_id))
            {
                if (restoreBundle.question_id == question?._id)
                {
                    if (restoreBundle.pending_images.HasItems())
                    {
                        OnTakeMultiImageSuccess(restoreBundle.pending_images.ToList());
                        App.DeviceInfo.NotifyOS(OSNotificationType.CONSUME_PENDING_MEDIA, null);
                        restoreBundle.pending_images = null;
                    }
                    else
                    {
                        imageHelper.SetMultiImageCallback(this);
                    }
                }
            }

            // First draw of any images already in images_list, or of the placeholder when there
            // are none.
            Draw();
        }

        /// <summary>
        /// Picks the hint from the capture mode and from whether images already exist. Panorama
        /// questions get empty text, and the label's visibility follows text.IsValid().
        /// </summary>
        private void UpdateCaptureText()
        {
            if (captureLabel == null || question == null)
                return;

            var text = string.Empty;
            if (!IsPanoQuestion())
            {
                if (UseMultipleCapture)
                {
                    if (question.images_list.HasItems())
                        text = "Add more images...";
                    else
                        text = "Add multiple images...";
                }
                else
                {
                    if (question.images_list.HasItems())
                        text = "Add another image...";
                    else
                        text = "Add an image...";
                }
            }

            captureLabel.Text = text;
            captureLabel.IsVisible = text.IsValid();
        }

        /// <summary>
        /// Runs before a panorama result replaces the answer. For panorama questions Draw only
        /// previews the last entry, so only that preview is removed. The list is then emptied,
        /// recognized text is dropped and listeners are told.
        /// </summary>
        private void ClearImages()
        {
            string lastImage = question.images_list?.LastOrDefault();
            Image lastImageThumbnail = null;
            if (!string.IsNullOrEmpty(lastImage))
            {
                if (!App.IsAndroid)
                {
                    DeletePreview($"min-{lastImage}");
                }
                else
                {
                    // On Android the Image is removed through DeletePreview and also taken off
                    // stackLayout if it is a direct child there.
                    lastImage = $"min-{lastImage}";

                    if (imageThumbnails.ContainsKey(lastImage))
                        lastImageThumbnail = imageThumbnails[lastImage];

                    if (lastImageThumbnail != null)
                    {
                        DeletePreview(lastImage);
                        if (stackLayout.Children.Contains(lastImageThumbnail))
                            stackLayout.Children.Remove(lastImageThumbnail);

                        imageThumbnails.Remove(lastImage);
                    }
                }
            }
            question.images_list = new string[] { };
            question.recognized_text = null;
            OnValueChanged?.Invoke();
        }

        /// <summary>
        /// Removes one preview from its row and from both maps. A row left empty is taken off
        /// stackLayout; if it was the fill row, lastImageLayout is cleared so Draw starts a new
        /// row. An unknown key does nothing.
        /// </summary>
        private void DeletePreview(string previewKey)
        {
            Image previewImage = null;
            if (imageThumbnails.ContainsKey(previewKey))
            {
                previewImage = imageThumbnails[previewKey];
            }

            if (previewImage != null)
            {
                if (imageParents.ContainsKey(previewImage) && imageParents[previewImage] != null)
                {
                    var containingLayout = imageParents[previewImage];
                    containingLayout.Children.Remove(previewImage);

                    if (containingLayout.Children.Count == 0)
                    {
                        if (containingLayout.Parent != null && containingLayout.Parent == stackLayout)
                            stackLayout.Children.Remove(containingLayout);

                        if (lastImageLayout == containingLayout)
                            lastImageLayout = null;
                    }

                    imageParents.Remove(previewImage);
                }

                imageThumbnails.Remove(previewKey);
            }
        }

        /// <summary>
        /// Closes the gap left by a deletion by walking images_list in order. The first row with
        /// fewer than two previews becomes the target, and each later preview is moved into it;
        /// when the target fills, the row the moved preview came from becomes the new target.
        /// Example: rows [A,B][C,D][E] with B deleted. [A] becomes the target and C moves in; [D]
        /// becomes the target and E moves in; the empty last row is removed, giving [A,C][D,E].
        /// </summary>
        private void AdjustPreviews()
        {
            bool emptyPreviewLayout = false;
            StackLayout emptyPreviewLayoutRef = null;

            for (var i = 0; i < question.images_list.AsNotNull().Count(); i++)
            {
                var proposedPreviewKey = question.images_list[i];

                if (imageThumbnails.ContainsKey($"min-{proposedPreviewKey}"))
                {
                    var previewImage = imageThumbnails[$"min-{proposedPreviewKey}"];
                    if (imageParents.ContainsKey(previewImage) && imageParents[previewImage] != null)
                    {
                        var containingLayout = imageParents[previewImage];
                        if (!emptyPreviewLayout && containingLayout.Children.Count < HORIZONTAL_PREVIEW_COUNT)
                        {
                            emptyPreviewLayout = true;
                            emptyPreviewLayoutRef = containingLayout;
                            lastImageLayout = containingLayout;
                        }
                        else if (emptyPreviewLayoutRef != null)
                        {
                            // The preview leaves its old row before it is added to the target, so
                            // it never has two parents. When the preview already sits in the
                            // target row, it is removed and re-added there.
                            if (previewImage.Parent != null && previewImage.Parent == containingLayout)
                                containingLayout.Children.Remove(previewImage);

                            emptyPreviewLayoutRef.Children.Add(previewImage);
                            imageParents[previewImage] = emptyPreviewLayoutRef;

                            if (emptyPreviewLayoutRef.Children.Count >= HORIZONTAL_PREVIEW_COUNT)
                            {
                                emptyPreviewLayoutRef = containingLayout;
                                lastImageLayout = containingLayout;
                            }

                            // A row is dropped only when it is empty and the walk has reached the
                            // last image, and then the fill row is reset so Draw starts a new one.
                            if (containingLayout.Children.Count == 0 && i + 1 >= question.images_list.Count())
                            {
                                if (containingLayout.Parent != null && containingLayout.Parent == stackLayout)
                                    stackLayout.Children.Remove(containingLayout);

                                lastImageLayout = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A panorama replaces the whole answer. Old previews are cleared, and a thumbnail is made
        /// only for the last file, the one Draw shows for panorama questions. images_list then
        /// becomes the full file list. files must not be empty, because Last throws on an empty
        /// list.
        /// </summary>
        public void OnPanoramicSuccess(List<string> files)
        {
            captureInProgress = false;

            ClearImages();
            var folder = FileSystem.Current.LocalStorage;
            var thumb = files.Last();
            if (!string.IsNullOrEmpty(thumb))
                imageHelper.AutoScale(folder.Path + "/" + thumb, 0.2f, ANDROID_THUMBNAIL_SIZE, ANDROID_THUMBNAIL_SIZE, folder.Path + "/min-" + thumb, true, true);

            question.images_list = files.ToArray();
            OnValueChanged?.Invoke();
            Draw();
        }

        /// <summary>
        /// The flag is cleared before the alert is awaited, so a new capture can start while the
        /// alert is showing.
        /// </summary>
        public async void OnPanoramicFailure(string reason)
        {
            captureInProgress = false;
            await page.DisplayAlert("Panoramic Image Failed", reason, "Okay");
        }

        public void OnPanoramicCanceled()
        {
            captureInProgress = false;
        }

        /// <summary>
        /// Work is posted to the main thread because some callers run in background continuations.
        /// By default every image is checked; with onlyCheckLast, or for a panorama question, only
        /// the last index is. For each file, a missing thumbnail is made, then a cached preview is
        /// created or reused, and any preview without a parent is placed in rows of two.
        /// </summary>
        private void Draw(bool gotoLast = false, bool onlyCheckLast = false)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                var folder = FileSystem.Current.LocalStorage;
                // Example: with three images and onlyCheckLast, the loop runs only for index 2.
                // With an empty list the start index is -1, and the i >= 0 test ends the loop at
                // once.
                var indecies = onlyCheckLast || IsPanoQuestion() ? question.images_list.AsNotNull().Count() - 1 : 0;
                for (var i = indecies; i < question.images_list.AsNotNull().Count() && i >= 0; i++)
                {
                    var imagePath = question.images_list.AsNotNull().ElementAt(i);
                    var thumbKey = $"min-{imagePath}";

                    // The first flag tests the stored image and the second its "min-" thumbnail. A
                    // thumbnail is generated only when the image exists and the thumbnail does
                    // not: Android uses quality 0.4 at 360, other platforms 0.2 at 240.
                    var thumbExists = (await folder.CheckExistsAsync(imagePath)) == ExistenceCheckResult.FileExists;
                    var fullImageExists = (await folder.CheckExistsAsync(thumbKey)) == ExistenceCheckResult.FileExists;

                    if (thumbExists && !fullImageExists)
                    {
                        if (App.IsAndroid)
                        {
                            imageHelper.AutoScale($"{folder.Path}/{imagePath}", 0.4f, ANDROID_THUMBNAIL_SIZE, ANDROID_THUMBNAIL_SIZE, $"{folder.Path}/{thumbKey}", false, true);
                        }
                        else
                        {
                            imageHelper.AutoScale($"{folder.Path}/{imagePath}", 0.2f, 240f, 240f, $"{folder.Path}/{thumbKey}", false, true);
                        }
                    }

                    // Checked again so a thumbnail just written by AutoScale is picked up; an
                    // image whose thumbnail still cannot be found gets no preview.
                    fullImageExists = (await folder.CheckExistsAsync(thumbKey)) == ExistenceCheckResult.FileExists;
                    Image image;
                    if (fullImageExists)
                    {
                        if (!imageThumbnails.ContainsKey(thumbKey))
                        {
                            image = new Image
                            {
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Source = ImageSource.FromFile($"{folder.Path}/{thumbKey}"),
                            };
                            image.Aspect = Aspect.AspectFill;
                            image.WidthRequest = PREVIEW_SIZE;
                            image.HeightRequest = PREVIEW_SIZE;

                            // This path is passed as the command parameter, so img in the handler
                            // is the stored file name of this preview.
                            var capturedPath = imagePath;
                            image.GestureRecognizers.Add(new TapGestureRecognizer
                            {
                                Command = new Command(async img =>
                                {
                                    // iOS opens ImagePage; other platforms offer deletion or a
                                    // full-size view of the tapped photo.
                                    if (App.IsIos)
                                    {
                                        Dictionary<string, Image> thumbnails = null;

                                        #region Android
                                        if (App.IsAndroid)
                                        {
                                            thumbnails = imageThumbnails;
                                        }
                                        #endregion
                                        await Navigation.PushAsync(new ImagePage(this, question, img.ToString(), thumbnails), App.ShouldAnimate);
                                    }
                                    else
                                    {
                                        if (question?.images_list != null)
                                        {
                                            // The position is looked up at tap time because
                                            // deletions shift the list. It is shown 1-based, so
                                            // the third image is titled "Photo #3". A file no
                                            // longer in the list gets no sheet.
                                            int position = question.images_list.ToList().IndexOf(img.ToString());
                                            if (position >= 0)
                                            {
                                                var action = await this.page.DisplayActionSheet($"Photo #{position + 1}", "Cancel", null, "Delete Photo", "View Full Photo");

                                                if (action != null)
                                                {
                                                    if (action.Equals("Delete Photo"))
                                                    {
                                                        OnImageDeleted(img.ToString());
                                                    }
                                                    if (action.Equals("View Full Photo"))
                                                    {
                                                        imageHelper.ShowFullSizeView(question, position, this, addMore);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }),
                                CommandParameter = capturedPath,
                            });
                            imageThumbnails.Add(thumbKey, image);
                        }
                        else
                        {
                            image = imageThumbnails[thumbKey];
                        }

                        // Only previews without a parent are placed, so a redraw leaves existing
                        // rows alone. A new row starts when there is none or the current one holds
                        // two: images 1 and 2 share a row, and image 3 opens the next.
                        if (image.Parent == null)
                        {
                            if (lastImageLayout == null || lastImageLayout.Children.Count >= 2)
                            {
                                lastImageLayout = new StackLayout()
                                {
                                    Orientation = StackOrientation.Horizontal,
                                    HorizontalOptions = LayoutOptions.Center,
                                    Children =
                                    {
                                        image
                                    }
                                };
                                stackLayout.Children.Add(lastImageLayout);
                            }
                            else
                            {
                                lastImageLayout.Children.Add(image);
                            }
                            imageParents.Add(image, lastImageLayout);
                        }
                    }
                }

                // With no previews at all, the placeholder is shown and the fill row reset;
                // otherwise the placeholder is hidden.
                if (imageThumbnails.Count == 0)
                {
                    ToggleThumbnail(true);
                    lastImageLayout = null;
                }
                else
                {
                    ToggleThumbnail(false);
                }
                UpdateCaptureText();
            });

        }

        /// <summary>
        /// Creates the placeholder once and adds it to stackLayout on first use; hiding it only
        /// changes visibility and leaves it in the layout.
        /// </summary>
        private void ToggleThumbnail(bool toggle)
        {
            if (toggle)
            {
                if (thumbnailView == null)
                {
                    thumbnailView = new PhotoThumbnailView();
                }
                if (thumbnailView.Parent == null)
                {
                    stackLayout.Children.Add(thumbnailView);
                }
                if (!thumbnailView.IsVisible)
                {
                    thumbnailView.IsVisible = true;
                }
            }
            else if (thumbnailView != null && thumbnailView.IsVisible)
            {
                thumbnailView.IsVisible = false;
            }
        }

        /// <summary>
        /// Library result: an empty path means nothing was chosen, and the answer stays as it is.
        /// IgnoreBackgroundTask is set true when AddImages starts a capture on Android; it is reset
        /// here and in the take-image callbacks.
        /// </summary>
        public void OnChooseImage(string path)
        {
            captureInProgress = false;

            App.IgnoreBackgroundTask = false;
            if (string.IsNullOrEmpty(path))
            {
                Log.Write("QuestionPhoto.OnChooseImage()-> End Image Choosing (Cancelled)");
                return;
            }

            Log.Write("QuestionPhoto.OnChooseImage()-> End Image Choosing (Success)");
            AddImage(path);
        }

        public void OnChooseImageFail(string reason)
        {
            captureInProgress = false;

            Log.Write("QuestionPhoto.OnChooseImageFail()-> End Image Choosing (Failed - {0})", reason);
            // The alert is not awaited, so the method returns while the alert is still showing.
            Compare.DisplayAlert(page, "Couldn't Attach Image", reason, "Okay");
        }

        /// <summary>
        /// Camera result; the path is passed with deleteAfterResize true, so on Android the source
        /// file is removed once it has been resized.
        /// </summary>
        public void OnTakeImageSuccess(string path)
        {
            captureInProgress = false;

            App.IgnoreBackgroundTask = false;
            if (string.IsNullOrEmpty(path))
            {
                Log.Write("QuestionPhoto.OnTakeImageSuccess()-> End Image Taking (Null/Empty)");
                return;
            }

            Log.Write("QuestionPhoto.OnTakeImageSuccess()-> End Image Taking (Success)");
            AddImage(path, true);
        }

        public void OnTakeImageFailure()
        {
            captureInProgress = false;

            App.IgnoreBackgroundTask = false;
            Log.Write("QuestionPhoto.OnTakeImageFailure()-> End Image Taking (Failed)");
        }

        /// <summary>
        /// Multi-image result, which the constructor also uses for restored images. Files go to
        /// AddImagesAndBarcodes with resizing skipped on Android. Names in unselectedImages are
        /// appended to survey.removed_survey_media, which is created if missing.
        /// </summary>
        public void OnTakeMultiImageSuccess(List<string> files, List<BarcodeAnswer> barcodes = null, List<SurveyTextRecognition> textRecognitions = null, List<string> unselectedImages = null)
        {
            captureInProgress = false;

            App.IgnoreBackgroundTask = false;
            if (!files.HasItems())
            {
                Log.Write("QuestionPhoto.OnTakeMultiImageSuccess()-> End Image Taking (Null/Empty)");
                return;
            }

            Log.Write("QuestionPhoto.OnTakeMultiImageSuccess()-> End Image Taking (Success)");

            AddImagesAndBarcodes(files, true, App.IsAndroid, barcodes, textRecognitions);

            if (survey != null && unselectedImages != null)
            {
                if (survey.removed_survey_media == null)
                {
                    survey.removed_survey_media = new List<string>();
                }

                foreach (var m in unselectedImages)
                {
                    survey.removed_survey_media.Add(m);
                }
            }
        }

        public void OnTakeMultiImageFailure()
        {
            captureInProgress = false;

            App.IgnoreBackgroundTask = false;
            Log.Write("QuestionPhoto.OnTakeMultiImageFailure()-> End Image Taking (Failed)");
        }

        /// <summary>
        /// This is async void, so callers do not wait for it. It first stamps the answer time and
        /// location and merges barcodes and recognized text into the question. It then appends the
        /// paths as given, or writes each one through AutoScale when resizing applies. Both
        /// branches end by replacing images_list, raising OnValueChanged and calling Draw(true).
        /// </summary>
        private async void AddImagesAndBarcodes(List<string> paths, bool deleteAfterResize = false, bool ignoreResize = false, List<BarcodeAnswer> barcodes = null, List<SurveyTextRecognition> textRecognitions = null)
        {
            #region Barcode scanning processing
            if (question != null)
            {
                question.last_answered_at = DateTime.UtcNow;
                if (App.Position != null)
                {
                    // A fix with either coordinate exactly 0 counts as missing, and the previous
                    // location values stay.
                    if (App.Position.Longitude != 0 && App.Position.Latitude != 0)
                    {
                        question.latitude = App.Position.Latitude;
                        question.longitude = App.Position.Longitude;
                        question.geo_accuracy = App.Position.Accuracy;
                    }
                }

                if (barcodes.HasItems())
                {
                    if (question.barcode_list == null)
                    {
                        question.barcode_list = new List<BarcodeAnswer>();
                    }

                    // New barcodes are appended, nulls dropped, and entries deduplicated by their
                    // data value, so scanning the same code twice keeps a single entry.
                    question.barcode_list.AddRange(barcodes);
                    question.barcode_list = question.barcode_list
                        .Where(x => x != null)
                        .DistinctBy(x => x.data).ToList();
                }

                if (textRecognitions.HasItems())
                {
                    // Each recognition is converted to an answer and appended. Only nulls are
                    // removed afterwards; recognized text is not deduplicated.
                    var recognizedTextAnswers = textRecognitions.AsNotNull().Where(x => x != null)
                        .Select(x => x.AsRecognizedTextAnswer).ToList();

                    if (question.recognized_text == null)
                        question.recognized_text = new List<RecognizedTextAnswer>();

                    question.recognized_text.AddRange(recognizedTextAnswers);
                    question.recognized_text = question.recognized_text.Where(x => x != null).ToList();
                }
            }
            #endregion

            List<string> temp = new List<string>();
            if (question.images_list != null)
            {
                temp = question.images_list.ToList();
            }

            // With resizing skipped (the only call passes App.IsAndroid here), only names not
            // already listed are appended. Example: list [a,b] with paths [b,c] gives [a,b,c].
            if (ignoreResize)
            {
                var pathsWithoutOverlap = paths.Except(temp);
                temp.AddRange(pathsWithoutOverlap);
                question.images_list = temp.ToArray();

                // The list is updated, listeners are notified and the layout is redrawn.
                OnValueChanged?.Invoke();
                Draw(true);
                return;
            }

            IFolder folder = FileSystem.Current.LocalStorage;
            // All files in one batch share the answer time and one GUID; the number after the
            // question id tells them apart.
            var creation_dt = question.last_answered_at;
            var fileExtension = ".jpg";
            var guid = Guid.NewGuid().ToString();

            // Numbering continues after the existing images: with two listed, the first new file
            // gets 3 and the next 4. count advances even when a resize fails.
            var count = temp.Count + 1;
            foreach (var path in paths)
            {
                if (!App.IsAndroid)
                {
                    imageHelper.AutoScale(folder.Path + "/" + path, 0, 240f, 240f, folder.Path + "/min-" + path, false, true);
                    temp.Add(path);
                }
                else if (App.IsAndroid)
                {
                    // The name has the form q-<question id>-<n>_u-<user id>_p-<place id or
                    // "na">_t-<answer time with spaces, slashes and colons replaced by
                    // "_">_r-<guid>.jpg. AddImage and GetPicture build names the same way.
                    var newFileName = $"q-{question._id}-{count}_u-{App.User._id}_p-{(place != null ? place._id : "na")}_t-{creation_dt.ToString().Replace(" ", "_").Replace("/", "_").Replace(":", "_")}_r-{guid}{fileExtension}";
                    ++count;
                    var file = await FileSystem.Current.GetFileFromPathAsync(path);
                    if (file != null)
                    {
                        // The full image uses the question's JPEG quality and scale; the thumbnail
                        // uses quality 0.2 bounded to 360. The name is listed only when both
                        // writes return a path; otherwise an alert is shown on the main thread.
                        var fullJpgPath = imageHelper.AutoScale(path, question.JpegQuality, question.PhotoScale, folder.Path + "/" + newFileName, capturedUsingCamera, false);
                        var thumbJpgPath = imageHelper.AutoScale(path, 0.2f, ANDROID_THUMBNAIL_SIZE, ANDROID_THUMBNAIL_SIZE, folder.Path + "/min-" + newFileName, capturedUsingCamera, true);

                        if (!string.IsNullOrEmpty(fullJpgPath) && !string.IsNullOrEmpty(thumbJpgPath))
                        {
                            temp.Add(newFileName);
                        }
                        else
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                Compare.DisplayAlert(page, "Couldn't attach image", "Create image failed.\nPlease try again", "Okay");
                            });
                        }

                        // The source file is deleted whether or not the resize worked. A failed
                        // delete is only tracked as a warning and does not stop the batch.
                        if (deleteAfterResize)
                        {
                            try
                            {
                                await file.DeleteAsync();
                            }
                            catch (Exception deleteException)
                            {
                                TrackingHelper.TrackHandledException(new Exception("Failed deleting file", deleteException),
                                    new Dictionary<string, string>()
                                    {
                                        { "call", "delete_after_resize" },
                                        { "file",  file?.Name}
                                    }, TrackingHelper.ExceptionSeverity.WARNING); ;
                            }
                        }
                    }
                }
            }

            question.images_list = temp.ToArray();
            OnValueChanged?.Invoke();
            Draw(true);
        }

        /// <summary>
        /// Adds one image from a camera or library path. It stamps time and location, turns away
        /// non-image files on Android, builds a unique name and writes the resized copy and
        /// thumbnail. Then it replaces images_list, notifies listeners and redraws only the last
        /// entry.
        /// </summary>
        private async Task AddImage(string path, bool deleteAfterResize = false)
        {
            if (question != null)
            {
                question.last_answered_at = DateTime.UtcNow;
                if (App.Position != null)
                {
                    if (App.Position.Longitude != 0 && App.Position.Latitude != 0)
                    {
                        question.latitude = App.Position.Latitude;
                        question.longitude = App.Position.Longitude;
                        question.geo_accuracy = App.Position.Accuracy;
                    }
                }
            }

            if (App.IsAndroid && !Utilities.isImage(path))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Compare.DisplayAlert(page, "Couldn't Attach Image", "Bad image type.\nPlease try again", "Okay");
                });
                return;
            }

            List<string> temp = new List<string>();
            if (question.images_list != null)
            {
                temp = question.images_list.ToList();
            }

            IFolder folder = FileSystem.Current.LocalStorage;
            var creation_dt = question.last_answered_at;
            var fileExtension = ".jpg";
            // With n images already listed, the new file is numbered n+1.
            var newFileName = $"q-{question._id}-{temp.Count + 1}_u-{App.User._id}_p-{(place != null ? place._id : "na")}_t-{creation_dt.ToString().Replace(" ", "_").Replace("/", "_").Replace(":", "_")}_r-{Guid.NewGuid().ToString()}{fileExtension}";

            // Off Android, the thumbnail is scaled from the file under the generated name in local
            // storage, and the name is listed without checking what AutoScale returned.
            if (!App.IsAndroid)
            {
                imageHelper.AutoScale(folder.Path + "/" + newFileName, 0, 240f, 240f, folder.Path + "/min-" + newFileName, false, true);
                temp.Add(newFileName);
            }
            else if (App.IsAndroid)
            {
                var file = await FileSystem.Current.GetFileFromPathAsync(path);
                if (file != null)
                {
                    var fullJpgPath = imageHelper.AutoScale(path, question.JpegQuality, question.PhotoScale, folder.Path + "/" + newFileName, capturedUsingCamera, false);
                    var thumbJpgPath = imageHelper.AutoScale(path, 0.2f, ANDROID_THUMBNAIL_SIZE, ANDROID_THUMBNAIL_SIZE, folder.Path + "/min-" + newFileName, capturedUsingCamera, true);

                    if (!string.IsNullOrEmpty(fullJpgPath) && !string.IsNullOrEmpty(thumbJpgPath))
                    {
                        temp.Add(newFileName);
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Compare.DisplayAlert(page, "Couldn't attach image", "Create image failed.\nPlease try again", "Okay");
                        });
                    }

                    // As in AddImagesAndBarcodes, the source is deleted after a resize attempt
                    // whether or not it worked, and a failed delete is only tracked.
                    if (deleteAfterResize)
                    {
                        try
                        {
                            await file.DeleteAsync();
                        }
                        catch (Exception deleteException)
                        {
                            TrackingHelper.TrackHandledException(new Exception("Failed deleting file", deleteException),
                                new Dictionary<string, string>()
                                {
                                    { "call", "delete_after_resize" },
                                    { "file",  file?.Name}
                                }, TrackingHelper.ExceptionSeverity.WARNING); ;
                        }
                    }
                }
            }

            question.images_list = temp.ToArray();
            OnValueChanged?.Invoke();
            Draw(true, true);
        }

        /// <summary>
        /// The photo path used off Android. The helper saves the photo under a generated name; the
        /// continuation then makes a 240 thumbnail, appends the name, stamps time and location,
        /// notifies listeners and redraws the last entry. On Android no pick task is started here,
        /// so the method returns without changing the answer.
        /// </summary>
        public async Task GetPicture(bool useCamera)
        {
            List<string> temp = new List<string>();
            try
            {
                if (question.images_list != null)
                {
                    temp = question.images_list.ToList();
                }

                IFolder folder = FileSystem.Current.LocalStorage;
                var creation_dt = question.last_answered_at;
                var fileExtension = ".jpg";
                var newFileName = $"q-{question._id}-{temp.Count + 1}_u-{App.User._id}_p-{(place != null ? place._id : "na")}_t-{creation_dt.ToString().Replace(" ", "_").Replace("/", "_").Replace(":", "_")}_r-{Guid.NewGuid().ToString()}{fileExtension}";

                if (imageHelper != null)
                {
                    Log.Write("QuestionPhoto.GetPicture()-> Start get picture, using camera: {0}", useCamera);

                    Task<string> pick = null;
                    if (!App.IsAndroid)
                    {
                        pick = imageHelper.Photo(useCamera, folder.Path + "/" + newFileName,
                           App.Position,
                           question.JpegQuality, question.PhotoScale);
                    }

                    if (pick != null)
                    {
                        // The continuation may run off the UI thread; Draw posts its own work to
                        // the main thread. A faulted or cancelled pick adds nothing, and the
                        // failure is logged and tracked.
                        await pick.ContinueWith(t =>
                        {
                            if (!t.IsFaulted && !t.IsCanceled)
                            {
                                if (App.IsAndroid && !Utilities.isImage(pick.Result))
                                {
                                    Log.Write("QuestionPhoto.GetPicture()-> Get Picture failed (not an image), using camera: {0}", useCamera);
                                    return;
                                }

                                if (!App.IsAndroid)
                                {
                                    imageHelper.AutoScale(folder.Path + "/" + newFileName, 0, 240f, 240f, folder.Path + "/min-" + newFileName, false, true);
                                    temp.Add(newFileName);

                                    Log.Write("QuestionPhoto.GetPicture()-> Get Picture success, using camera: {0}", useCamera);
                                }
                            }
                            else
                            {
                                Log.Write("QuestionPhoto.GetPicture()-> Get Picture failed, using camera: {0}", useCamera);
                                if (t.Exception != null)
                                {
                                    TrackingHelper.TrackHandledException(t.Exception, TrackingHelper.ExceptionSeverity.WARNING);
                                }
                            }
                            question.images_list = temp.ToArray();
                            if (question != null)
                            {
                                question.last_answered_at = DateTime.UtcNow;
                                if (App.Position != null)
                                {
                                    if (App.Position.Longitude != 0 && App.Position.Latitude != 0)
                                    {
                                        question.latitude = App.Position.Latitude;
                                        question.longitude = App.Position.Longitude;
                                        question.geo_accuracy = App.Position.Accuracy;
                                    }
                                }
                            }
                            OnValueChanged?.Invoke();
                            Draw(true, true);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("QuestionPhoto.GetPicture()-> Get Picture failed, using camera: {0}, exception: {1}", useCamera, ex.ToString());
                TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
            }
        }

        /// <summary>
        /// Nulls the source of every cached preview and of the placeholder image; the views
        /// themselves stay in the layout.
        /// </summary>
        public void DisposeQuestion()
        {
            imageThumbnails?.Values.ForEach((Image image) => { if (image != null) { image.Source = null; } });
            if (placeholderImage != null) { placeholderImage.Source = null; }
        }

        public void RequestFocus()
        {
        }

        /// <summary>
        /// The answer state comes from the model's isAnswered flag, not from the previews on
        /// screen.
        /// </summary>
        public bool HasValidAnswer()
        {
            return question != null && question.isAnswered;
        }

        public string GetLinearInvalidMessage()
        {
            return "";
        }

        /// <summary>
        /// Removes one image from the answer and records its name in survey.removed_survey_media.
        /// On Android a panorama answer is cleared as a whole; otherwise only that file and its
        /// recognized text are removed. The preview is then dropped and the rows compacted. Draw
        /// runs only when no preview remains, so the placeholder appears.
        /// </summary>
        public void OnImageDeleted(string fileName)
        {
            if (IsPanoQuestion() && App.IsAndroid)
            {
                question.images_list = new string[] { };
            }
            else
            {
                question.images_list = Utilities.Delete(question.images_list, fileName).ToArray();

                if (question.recognized_text.HasItems())
                {
                    question.recognized_text.RemoveAll(x => x.image == fileName);
                }
            }

            if (survey != null)
            {
                if (survey.removed_survey_media == null)
                {
                    survey.removed_survey_media = new List<string>();
                }

                survey.removed_survey_media.Add(fileName);
            }

            var tempPreviewKey = "min-" + fileName;

            DeletePreview(tempPreviewKey);
            AdjustPreviews();

            OnValueChanged?.Invoke();
            if (question != null)
            {
                question.last_answered_at = DateTime.UtcNow;
                if (App.Position != null)
                {
                    if (App.Position.Longitude != 0 && App.Position.Latitude != 0)
                    {
                        question.latitude = App.Position.Latitude;
                        question.longitude = App.Position.Longitude;
                        question.geo_accuracy = App.Position.Accuracy;
                    }
                }
            }

            if (imageThumbnails.Count == 0)
                Draw();
        }

        /// <summary>
        /// Placeholder shown while the question has no previews: a grey 160 by 120 box holding a
        /// camera icon.
        /// </summary>
        private class PhotoThumbnailView : StackLayout
        {
            public PhotoThumbnailView()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand;
                VerticalOptions = LayoutOptions.CenterAndExpand;

                HeightRequest = 120;
                WidthRequest = 160;
                BackgroundColor = UI.EntryBorderGrey;

                Children.Add(
                    new StackLayout()
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image()
                            {
                                WidthRequest = 48,
                                HeightRequest = 48,
                                Source = ImageSource.FromFile("ic_photo_camera_white_24dp.png")
                            }
                        }
                    }
                );
            }
        }

        /// <summary>
        /// Panorama mode is selected by photo_quality equal to "pano". It changes the button text,
        /// hides Library, and makes Draw and deletion treat the answer as a single set.
        /// </summary>
        private bool IsPanoQuestion()
        {
            return question.photo_quality == "pano";
        }

        /// <summary>
        /// Starts the actual capture. On Android every route hands off to a helper callback that
        /// finishes the job, and IgnoreBackgroundTask is set first. Elsewhere, multi-image capture
        /// uses the helper callback, while single camera or library capture goes through
        /// GetPicture, after which captureInProgress is cleared here.
        /// </summary>
        private async Task AddImages(bool use_camera)
        {
            if (App.IsAndroid)
            {
                App.IgnoreBackgroundTask = true;
                App.GAHelper?.TrackEvent("CaptureImage", "UsingCamera", use_camera.ToString());

                if (use_camera)
                {
                    if (UseMultipleCapture)
                    {
                        Log.Write("QuestionPhoto.Command()-> Start Image Taking (Multiple)");

                        App.GAHelper?.TrackEvent("CaptureImage", "Multi-Image", "True");
                        // On Android barcode scanning is not requested (false), while other
                        // platforms pass question.include_barcodes.
                        imageHelper.TakeMultiImagesWithCallback(this, question._id, place?._id, question.JpegQuality, question.PhotoScale, false, question.include_text_recognition);
                    }
                    else
                    {
                        Log.Write("QuestionPhoto.Command()-> Start Image Taking");
                        imageHelper.TakeImageWithCallback(this, question._id);
                    }
                }
                else
                {
                    Log.Write("QuestionPhoto.Command()-> Start Image Choosing");
                    imageHelper.ChooseImageWithCallback(this, question._id);
                }
            }
            else
            {
                if (use_camera && UseMultipleCapture)
                {
                    Log.Write("QuestionPhoto.Command()-> Start Multi-Image Taking");

                    App.GAHelper?.TrackEvent("CaptureImage", "Multi-Image", "True");
                    imageHelper.TakeMultiImagesWithCallback(this, question._id, place?._id, question.JpegQuality, question.PhotoScale, question.include_barcodes, question.include_text_recognition);
                }
                else
                {
                    App.GAHelper?.TrackEvent("CaptureImage", "UsingCamera", use_camera.ToString());
                    await GetPicture(use_camera);
                    captureInProgress = false;
                }
            }
        }
    }
}
