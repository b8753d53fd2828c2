/*
 * Lets the user attach one video as the answer to a survey question, either by recording or by
 * picking from the library, and shows a thumbnail or a placeholder in its place. On Android,
 * capture and picking go through callback methods that the video helper calls later. Other
 * platforms await GetPicture, which returns a thumbnail. Both paths end in Save, which moves the
 * file into local storage under a generated name, stores that name in question.answer and stamps
 * the answer time and position. Tapping the thumbnail deletes the file and clears the answer.
 */
using Newtonsoft.Json;
using Plugin.Connectivity;
using Plugin.Settings.Abstractions;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Serialization;
using talraRel.Helpers;
using Microsoft.CSharp.RuntimeBinder;
using PCLStorage;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace talraRel
{
    /// <summary>
    /// Implements the take and choose callback interfaces so the video helper can report results
    /// back to this view when Android capture or picking ends.
    /// </summary>
    public class _Question_video : StackLayout, ITakeVideoCallback, IChooseVideoCallback, IQuestionView
    {
        public event EventHandler OnRequestFocusNext;
        public event App.EmptyHandler OnValueChanged;
        /// <summary>
        /// Decimal megabytes: the large-video alert fires only when a file is strictly larger than
        /// 5,000,000 bytes.
        /// </summary>
        public const uint VIDEO_ALERT_THRESHOLD_BYTES = 5000000;
        /// <summary>
        /// Applies to the first-built preview; the Android thumbnail path later widens the image to
        /// 200.
        /// </summary>
        private const int PREVIEW_SIZE = 160;
        /// <summary>
        /// Resolved once when the field is set up; later code tests it for null before building
        /// thumbnails.
        /// </summary>
        private IVideoHelper videoHelper = DependencyService.Get<IVideoHelper>();
        private QuestionModel question;
        /// <summary>
        /// Holds the last thumbnail source built by Save; GetPicture returns this field when no
        /// branch returns earlier.
        /// </summary>
        private ImageSource imgSource;
        private Page page;
        private Image image;
        private VideoThumbnailView thumbnailView;

        /// <summary>
        /// Placeholder camera tile that fills the slot while no thumbnail is shown; every path that
        /// changes image.IsVisible then sets this view's visibility to the opposite.
        /// </summary>
        class VideoThumbnailView : StackLayout
        {
            public VideoThumbnailView()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand;
                VerticalOptions = LayoutOptions.CenterAndExpand;
                HeightRequest = 120;
                WidthRequest = 160;

                BackgroundColor = UI.EntryBorderGrey;

                Children.Add(new StackLayout
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    Orientation = StackOrientation.Horizontal,
                    Children = {
                        new Image
                        {
                            WidthRequest = 48,
                            HeightRequest = 48,
                            Source = ImageSource.FromFile("ic_videocam_white_24dp.png")
                        }
                    }
                });
            }
        }

        public _Question_video(QuestionModel question, Page page)
        {
            this.page = page;
            thumbnailView = new VideoThumbnailView();

            // A PendingMedia object is passed to NotifyOS and then compared with this question, so
            // a view rebuilt mid-capture can register itself again as the receiver of the helper's
            // callbacks.
            if (App.DeviceInfo != null)
            {
                PendingMedia pm = new PendingMedia();
                App.DeviceInfo.NotifyOS(OSNotificationType.GET_PENDING_MEDIA, pm);

                if (pm.question_id == question._id)
                {
                    Log.Write("QuestionVideo()-> Restored callbacks for question: {0},", question._id);

                    videoHelper.SetTakeVideoCallback(this);
                    videoHelper.SetChooseVideoCallback(this);
                }
            }

            // Answers are stored as bare file names; every full path is built as folder.Path + "/"
            // + answer.
            IFolder folder = FileSystem.Current.LocalStorage;
            this.question = question;

            image = new Image
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Aspect = Aspect.AspectFit,
                HeightRequest = PREVIEW_SIZE,
                WidthRequest = PREVIEW_SIZE,
                Opacity = 1
            };

            // Builds the first preview from an existing answer, so a question answered earlier
            // shows its video thumbnail on load.
            if(!String.IsNullOrEmpty(this.question.answer)) {
                // The non-Android branch marks the image visible without checking the thumbnail
                // result, while the Android branch hides it when GetVideoThumbnail returns null.
                if(!App.IsAndroid && videoHelper != null) {
                    this.image.Source = ImageSource.FromFile(videoHelper.GetVideoThumbnail(folder.Path + "/"
                        + this.question.answer, 0.5f, 640, 480));

                    image.IsVisible = true;
                } else if (videoHelper != null) {
                    string thumb = videoHelper.GetVideoThumbnail(folder.Path + "/"
                        + this.question.answer, 1f, 0, 0);

                    if (thumb != null)
                    {
                        this.image.Source = ImageSource.FromFile(thumb);
                        this.image.Aspect = Aspect.AspectFill;
                        this.image.WidthRequest = 200;
                        image.IsVisible = true;
                    }
                    else
                    {
                        image.IsVisible = false;
                    }
                
                } else
                {
                    image.IsVisible = false;
                }
            } else {
                image.IsVisible = false;
            }

            // Keeps exactly one of the placeholder and the thumbnail visible.
            thumbnailView.IsVisible = !image.IsVisible;

            // Tapping the thumbnail asks for confirmation, deletes the stored video and, on
            // Android, a matching .jpg, then clears the answer.
            image.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () => {
                    if(!String.IsNullOrEmpty(question.answer)) {
                        if (await page.DisplayAlert("Delete", "Are you sure you want to delete this video?", "Yes", "No"))
                        {
                            try {
                                // Any error outside the inner delete blocks is swallowed by the
                                // empty catch below, so the answer is still cleared.
                                ExistenceCheckResult exists = await folder.CheckExistsAsync(question.answer);

                                if(exists.Equals(ExistenceCheckResult.FileExists)) {
                                    IFile mediaFile = await folder.GetFileAsync(question.answer);
                                    
                                    try {
                                        await mediaFile.DeleteAsync();
                                    } catch (Exception ex) {
                                        TrackingHelper.TrackHandledException(new Exception("Failed deleting file", ex), new Dictionary<string, string> {
                                            { "call", "video_question" },
                                            { "file", mediaFile?.Name }
                                        }, TrackingHelper.ExceptionSeverity.WARNING);
                                    }
                                }

                                if(App.IsAndroid) {
                                    // For example, an answer of "q-7-1_u-3_r-x.mp4" gives
                                    // "q-7-1_u-3_r-x.jpg" in the same folder.
                                    string thumbnailFile = System.IO.Path.ChangeExtension(question.answer, ".jpg");

                                    exists = await folder.CheckExistsAsync(thumbnailFile);

                                    if(exists.Equals(ExistenceCheckResult.FileExists)) {
                                        IFile mediaFile = await folder.GetFileAsync(thumbnailFile);

                                        try {
                                            await mediaFile.DeleteAsync();
                                        } catch (Exception ex) {
                                            TrackingHelper.TrackHandledException(new Exception("Failed deleting file", ex), new Dictionary<string, string> {
                                                { "call", "video_question_thumb" },
                                                { "file", mediaFile?.Name }
                                            }, TrackingHelper.ExceptionSeverity.WARNING);
                                        }
                                    }
                                }
                            } catch {}
                            
                            // Cleared whether or not the files were removed, so the question reads
                            // as unanswered after any confirmed delete.
                            question.answer = null;

                            if(this.question != null) {
                                this.question.last_answered_at = DateTime.UtcNow;

                                // Position is copied only when one exists and both coordinates are
                                // nonzero; otherwise the earlier geo fields stay as they were.
                                if(App.Position != null && 
                                   App.Position.Longitude != 0 && 
                                   App.Position.Latitude != 0) {
                                    question.latitude = App.Position.Latitude;
                                    question.longitude = App.Position.Longitude;
                                    question.geo_accuracy = App.Position.Accuracy;
                                }
                            }

                            image.IsVisible = false;
                            thumbnailView.IsVisible = true;
                        }
                    }
                })
            });

            // One command serves both buttons: the Record button passes true and the Library
            // button passes false as use_camera.
            Command<bool> c = new Command<bool>(async use_camera =>
            {
                TrackingHelper.TrackEvent("CaptureVideo", "UsingCamera", use_camera.ToString(), new Dictionary<string, string> {
                    { "UsingCamera", use_camera.ToString() }
                });

                // The Library button still runs this command when the picker is disabled; the
                // check here shows an alert and stops it.
                if (!use_camera && QuestionPage.IsLibraryPickerDisabled())
                {
                    await Compare.DisplayAlert(this.page, "Temporarily Disabled", "Sorry, the library feature is currently disabled for Android devices running 5.1+.", "Okay", true);
                    return;
                }

                // minimumStorageMB only feeds the message text; the low-storage decision comes
                // from IsLowOnStorage.
                if (App.DeviceInfo.IsLowOnStorage())
                {
                    uint minimumStorageMB = 100;

                    // The capture continues only when this alert returns true.
                    if (!await Compare.DisplayAlert(this.page, "Low Storage", string.Format("Your phone storage is too low (less than {0:0.##}MB), please try to clear some storage space to avoid errors.", minimumStorageMB), "Continue Anyways", "Okay"))
                    {
                        return;
                    }
                }

                // When access is still refused after the request, the user is offered the settings
                // page and the capture stops either way.
                if (!App.DeviceInfo.IsCameraAllowed())
                {
                    if (!await App.DeviceInfo.RequestAccessToMedia())
                    {
                        if (await Compare.DisplayAlert(this.page, "Media Access Denied", "It looks like your device has not allowed acess to the Camera. Please enable access to the Camera from the Survey Merchandiser settings page.", "Enable Now", "Cancel", true, true))
                        {
                            App.DeviceInfo.LaunchApplicationSettings(SettingsPageType.PERMISSIONS);
                        }

                        return;
                    }
                }

                // Android branches return at once; the result arrives later through
                // OnTakeVideoSuccess or OnChooseVideo. Other platforms await GetPicture and update
                // the view in this handler.
                if (App.IsAndroid && use_camera)
                {
                    Log.Write("QuestionVideo.Command()-> Start get video, using camera: {0}, legacy: {1}", use_camera, Settings.UseLegacyRecorder);
                    RequestRecordVideo();
                }
                else if (App.IsAndroid && !use_camera)
                {
                    Log.Write("QuestionVideo.Command()-> Start get video, using camera: {0}, legacy: {1}", use_camera, Settings.UseLegacyRecorder);
                    this.videoHelper.ChooseVideoWithCallback(this, question._id);
                }
                else
                {
                    Log.Write("QuestionVideo.Command()-> Start get video, using camera: {0}, legacy: {1}", use_camera, Settings.UseLegacyRecorder);
                    image.Source = await this.GetPicture(use_camera);

                    if(this.image.Source != null && !String.IsNullOrEmpty(this.question.answer)) {
                        Log.Write("QuestionVideo.Command()-> End get video (success), using camera: {0}, legacy: {1}", use_camera, Settings.UseLegacyRecorder);

                        long filesize_b = App.DeviceInfo.GetFileSize(this.question.answer);
                        // Integer division truncates, so for example 7,600,000 bytes gives 7; the
                        // alert compares the byte count, not this rounded value.
                        long filesize_mb = (filesize_b / 1000) / 1000;

                        if(filesize_b > VIDEO_ALERT_THRESHOLD_BYTES) {
                            await Compare.DisplayAlert(this.page, "Large Video Attached", string.Format("The video you're uploading is quite large ({0:0.##}MB), please consider reducing the quality on your videos.", filesize_mb), "Okay", true);
                        }
                    } else {
                        Log.Write("QuestionVideo.Command()-> End get video (failure), using camera: {0}, legacy: {1}", use_camera, Settings.UseLegacyRecorder);
                    }

                    // Visibility follows question.answer rather than the returned source, so a
                    // cancelled pick leaves an earlier video shown.
                    if(String.IsNullOrEmpty(this.question.answer)) {
                        image.IsVisible = false;
                    } else {
                        image.IsVisible = true;
                    }

                    thumbnailView.IsVisible = !image.IsVisible;
                }
            });

            // Library button colours grey out when the picker is disabled, and the button is
            // hidden entirely when the question turns the library option off.
            StackLayout videoOptionStack = new StackLayout
            {
                Padding = new Thickness(10, 0),
                Orientation = StackOrientation.Horizontal,
                Children = {
                            new CustomButton {
                                Text = "Record",
                                BackgroundColor = Color.Transparent,
                                BorderColor = UI.Black,
                                BorderWidth = 1,
                                BorderRadius = App.IsAndroid ? 1 : 0,
                                TextColor = UI.Black,
                                CommandParameter = true,
                                Command = c,
                                HorizontalOptions = LayoutOptions.FillAndExpand
                            },
                            new CustomButton {
                                Text = "Library",
                                BackgroundColor = Color.Transparent,
                                BorderColor = QuestionPage.IsLibraryPickerDisabled() ? UI.PlaceholderGrey : UI.Black,
                                BorderWidth = 1,
                                BorderRadius = App.IsAndroid ? 1 : 0,
                                TextColor = QuestionPage.IsLibraryPickerDisabled() ? UI.PlaceholderGrey : UI.Black,
                                CommandParameter = false,
                                Command = c,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                IsVisible = !question.disable_library_option
                            },
                        },
            };

            // Order sets the layout top to bottom: the buttons, then the placeholder and
            // thumbnail, only one of which is visible.
            Children.Add(videoOptionStack);
            Children.Add(thumbnailView);
            Children.Add(image);
        }

        /// <summary>
        /// Returns a thumbnail source for the saved video, or the current imgSource when no branch
        /// runs. On Android only library picking is served here, since Android recording goes
        /// through RequestRecordVideo.
        /// </summary>
        public async Task<ImageSource> GetPicture(bool useCamera)
        {
            if (this.videoHelper != null)
            {
                if(App.IsAndroid) {
                    // Set before leaving the app for the picker or camera; the callback methods
                    // reset it when the result comes back.
                    App.IgnoreBackgroundTask = true;
                }

                if (useCamera)
                {
                    if(!App.IsAndroid) {
                        string path = await this.videoHelper.TakeVideoAsync(this.question.video_quality, this.question.video_length);

                        return await Save(path);
                    }
                }
                else
                {
                    string path = await this.videoHelper.SelectVideoAsync();
                    return await Save(path);
                }

                // Reached only when useCamera is true on Android, because the other branches
                // return from inside.
                App.IgnoreBackgroundTask = false;
            }

            return imgSource;
        }

        /// <summary>
        /// Shows the helper's reason text to the user; the alert is not awaited, so the method
        /// returns while the alert is still open.
        /// </summary>
        public void OnChooseVideoFail(string reason)
        {
            Log.Write("QuestionVideo.OnChooseVideoFail()-> End get video (failure), legacy: {0}", Settings.UseLegacyRecorder);

            Compare.DisplayAlert(this.page, "Couldn't Attach Video", reason, "Okay", true);
        }

        /// <summary>
        /// Starts Android recording; the helper later calls OnTakeVideoSuccess or
        /// OnTakeVideoFailure on this view, matched by the question id passed here.
        /// </summary>
        private void RequestRecordVideo()
        {
            if(App.IsAndroid) {
                App.IgnoreBackgroundTask = true;
            }

            this.videoHelper.TakeVideoWithCallback(this, this.question._id, this.question.video_quality, this.question.video_length);
        }

        /// <summary>
        /// A null path counts as failure: the image fades to 0.1 opacity and no answer is stored.
        /// </summary>
        public void OnTakeVideoSuccess(string path)
        {
            App.IgnoreBackgroundTask = false;

            if(path != null) {
                Log.Write("QuestionVideo.OnTakeVideoSuccess()-> End get video (success), legacy: {0}", Settings.UseLegacyRecorder);

                image.Opacity = 1;

                // Save is not awaited, so this callback returns before the move and thumbnail
                // update finish.
                Save(path);
            } else {
                Log.Write("QuestionVideo.OnTakeVideoSuccess()-> End get video (failure), legacy: {0}", Settings.UseLegacyRecorder);

                image.Opacity = 0.1;
            }
        }

        /// <summary>
        /// Empty paths and paths that Utilities.isImage reports as images are rejected; the view
        /// then shows whatever the existing answer supports.
        /// </summary>
        public async void OnChooseVideo(string path)
        {
            if(String.IsNullOrEmpty(path) || Utilities.isImage(path)) {
                if(String.IsNullOrEmpty(question.answer)) {
                    image.IsVisible = false;
                } else {
                    image.IsVisible = true;
                }

                thumbnailView.IsVisible = !image.IsVisible;

                Log.Write("QuestionVideo.OnChooseVideo()-> End get video (failure), legacy: {0}", Settings.UseLegacyRecorder);

                return;
            }

            Log.Write("QuestionVideo.OnChooseVideo()-> End get video (success), legacy: {0}", Settings.UseLegacyRecorder);
            await Save(path);

            // Checked after Save, so the size is read from the renamed file that now holds the
            // answer.
            if(!String.IsNullOrEmpty(question.answer)) {
                long filesize_b = App.DeviceInfo.GetFileSize(question.answer);
                long filesize_mb = (filesize_b / 1000) / 1000;

                if(filesize_b > VIDEO_ALERT_THRESHOLD_BYTES) {
                    Compare.DisplayAlert(this.page, "Large Video Attached", string.Format("The video you're uploading is quite large ({0:0.##}MB), please consider reducing the quality on your videos.", filesize_mb), "Okay", true);
                }
            }
        }

        public void OnTakeVideoFailure()
        {
            Log.Write("QuestionVideo.OnTakeVideoFailure()-> End get video (failure), legacy: {0}", Settings.UseLegacyRecorder);
        
            App.IgnoreBackgroundTask = false;
        }

        /// <summary>
        /// Moves the picked or recorded file into local storage and records it as the answer. It
        /// returns null only when the file cannot be resolved from the path.
        /// </summary>
        private async Task<ImageSource> Save(string path)
        {
            IFolder folder = FileSystem.Current.LocalStorage;
            IFile file = await FileSystem.Current.GetFileFromPathAsync(path);

            if (file == null)
            {
                return null;
            }

            int index = 1;
            // The extension is taken from the last dot and lowercased, for example "Clip.MOV"
            // gives ".mov".
            string extension = file.Name.Substring(file.Name.LastIndexOf(".")).ToLower();
            // With question id 7 and user id 3 this yields "q-7-1_u-3_r-<new guid>.mov"; the guid
            // keeps repeated saves from colliding.
            string newFileName = "q-" + this.question._id + "-" + index + "_u-" + App.User._id + "_r-" + Guid.NewGuid() + extension;

            // Set before the move, so the answer and timestamp stay set even when the move fails
            // and the error alert is shown.
            this.question.answer = newFileName;

            if(this.question != null) {
                this.question.last_answered_at = DateTime.UtcNow;

                if(App.Position != null && 
                   App.Position.Longitude != 0 && 
                   App.Position.Latitude != 0) {
                    question.latitude = App.Position.Latitude;
                    question.longitude = App.Position.Longitude;
                    question.geo_accuracy = App.Position.Accuracy;
                }
            }

            try {
                // ReplaceExisting lets a file with the same generated name be overwritten rather
                // than raise an error.
                await file.MoveAsync(folder.Path + "/" + question.answer, NameCollisionOption.ReplaceExisting);
            } catch(Exception ex) {
                TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.ERROR);
                await page.DisplayAlert("Video", "There was an error while saving the video, please try again.", "Okay");
            }

            // Non-Android platforms build the thumbnail at once; Android stores the name for
            // restoring later and builds it on the UI thread.
            if (!App.IsAndroid && videoHelper != null)
            {
                this.imgSource = ImageSource.FromFile(videoHelper.GetVideoThumbnail(folder.Path + "/"
                    + question.answer, 0.5f, 640, 480));
            }
            else
            {
                Settings.AttachFilesVideoRestore = question.answer;

                // The work is queued on the main thread, so the value returned below may still be
                // the previous imgSource when this runs later.
                Device.BeginInvokeOnMainThread(() =>
                {
                    string thumb = videoHelper.GetVideoThumbnail(folder.Path + "/" +
                        question.answer, 1f, 0, 0);

                    if (thumb != null)
                    {
                        this.imgSource = ImageSource.FromFile(thumb);
                        this.image.Source = ImageSource.FromFile(thumb);
                        this.image.Aspect = Aspect.AspectFill;
                        this.image.WidthRequest = 200;
                        image.IsVisible = true;
                    }
                    else
                    {
                        image.IsVisible = false;
                    }

                    thumbnailView.IsVisible = !image.IsVisible;
                });
            }

            return this.imgSource;
        }

        /// <summary>
        /// Drops the thumbnail references so the image source can be released when the page goes
        /// away; the stored answer and file are untouched.
        /// </summary>
        public void DisposeQuestion()
        {
            this.imgSource = null;

            if(this.image != null) {
                this.image.Source = null;
            }
        }

        /// <summary>
        /// Valid means the model reports itself answered; the file name itself is not checked here.
        /// </summary>
        public bool HasValidAnswer() {
            return this.question != null && this.question.isAnswered;
        }

        /// <summary>
        /// Always returns an empty string.
        /// </summary>
        public string GetLinearInvalidMessage() {
            return "";
        }

        public void RequestFocus() {}
    }
}
