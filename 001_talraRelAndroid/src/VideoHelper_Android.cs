/*
 * Starts Android activities to pick a video from the gallery or record one, and makes JPEG
 * thumbnails of video files. Each start first requests permissions, and when one is denied the
 * request ends without calling the callback. The callback and the question id go into static
 * fields on MainActivity before the activity starts, for MainActivity to use when the result comes
 * back with the matching request code.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Provider;
using Android.Views;
using Java.IO;
using Java.Util;
using Survey.Helper;
using Survey.TransitionLogic;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using static Android.Provider.MediaStore;
using Environment = Android.OS.Environment;
using File = Java.IO.File;
using Math = System.Math;
using Path = Java.IO.File;

[assembly: Xamarin.Forms.Dependency(typeof(talraRel.Android.VideoHelper_Android))]
namespace talraRel.Android
{
    public class VideoHelper_Android : IVideoHelper
    {
        TaskScheduler uiScheduler =
            TaskScheduler.FromCurrentSynchronizationContext();

        public Task<string> TakeVideoAsync(string videoQuality, int length)
        {
            var taskCompletionSource = new TaskCompletionSource<string>();

            return taskCompletionSource.Task;
        }

        public void ChooseVideoWithCallback(IChooseVideoCallback callback, string question_id)
        {
            PermissionUtils.RequestExternalStoragePermission((bool storageAvailable) =>
            {
                if (!storageAvailable)
                {
                    return;
                }

                MainActivity.CHOOSE_VIDEO_CALLBACK = callback;
                MainActivity.PENDING_MEDIA_QUESTION = question_id;
                Intent intentChooseVideoFromGallery;
                intentChooseVideoFromGallery = new Intent();
                intentChooseVideoFromGallery.SetType("video/*");
                intentChooseVideoFromGallery.SetAction(Intent.ActionGetContent);
                MainActivity.CONTEXT.StartActivityForResult(intentChooseVideoFromGallery, MainActivity.REQUEST_CHOOSE_VIDEO);
            });
        }

        /// <summary>
        /// Writes a mini-kind thumbnail next to the video and returns its path. Any failure returns
        /// null, including a null thumbnail, which makes Compress throw. quality runs from 0 to 1
        /// and maps to JPEG quality 0 to 100, so 0.8 gives 80.
        /// </summary>
        public string GetVideoThumbnail(string path, float quality = 1f, float maxWidth = 0f, float maxHeight = 0f)
        {
            try
            {
                Bitmap thumb = ThumbnailUtils.CreateVideoThumbnail(path, ThumbnailKind.MiniKind);
                // Any extension, whatever its case, is replaced by .jpg, so the video file itself
                // is never overwritten.
                path = System.IO.Path.ChangeExtension(path, ".jpg");
                using (var fileStream = new FileStream(path, FileMode.OpenOrCreate))
                {
                    thumb.Compress(Bitmap.CompressFormat.Jpeg,
                        System.Convert.ToInt32(quality * 100),
                        fileStream);
                }

                thumb?.Recycle();
            }
            catch
            {
                path = null;
            }

            return path;
        }

        /// <summary>
        /// Asks for camera permission, then storage permission inside its callback, so the recorder
        /// starts only when both are granted. Quality and length reach VideoRecordActivity as the
        /// "dataVideoQuality" and "dataVideoLength" extras.
        /// </summary>
        public void TakeVideoWithCallback(ITakeVideoCallback callback, string question_id, string videoQuality, int length)
        {
            PermissionUtils.RequestCameraPermission((bool cameraAvailable) =>
            {
                if (!cameraAvailable)
                {
                    return;
                }

                PermissionUtils.RequestExternalStoragePermission((bool storageAvailable) =>
                {
                    if (!storageAvailable)
                    {
                        return;
                    }
                    var recordVideoActivity = new Intent(MainActivity.CONTEXT, typeof(talraRel.Droid.VideoRecordActivity));
                    recordVideoActivity.PutExtra("dataVideoQuality", videoQuality);
                    recordVideoActivity.PutExtra("dataVideoLength", length);
                    MainActivity.PENDING_MEDIA_QUESTION = question_id;
                    MainActivity.TAKE_VIDEO_CALLBACK = callback;

                    MainActivity.CONTEXT.StartActivityForResult(recordVideoActivity, MainActivity.REQUEST_TAKE_VIDEO);
                });
            });
        }

        /// <summary>
        /// Replaces the stored callback without starting any activity.
        /// </summary>
        public void SetChooseVideoCallback(IChooseVideoCallback callback)
        {
            MainActivity.CHOOSE_VIDEO_CALLBACK = callback;
        }

        public void SetTakeVideoCallback(ITakeVideoCallback callback)
        {
            MainActivity.TAKE_VIDEO_CALLBACK = callback;
        }

        public Task<string> SelectVideoAsync()
        {
            var taskCompletionSource = new TaskCompletionSource<string>();

            return taskCompletionSource.Task;
        }
    }
}
