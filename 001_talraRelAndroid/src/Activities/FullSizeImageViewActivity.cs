/*
 * Shows a question's images full screen in a swipeable pager, with delete and add-more buttons.
 * Its inputs come from static fields that the caller sets before launching, plus the intent extras
 * "index" and "dataPlaceId"; OnCreate copies the statics into instance fields. Deleting removes
 * the file under the app's files directory, drops the entry from the pager's list, tells the
 * image-page callback and refreshes the pager. When the question has no images left, a dialog
 * offers Close and, if capturing is allowed, adding new images. Adding more finishes this activity
 * and then runs the static addMore action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.IO;
using Survey.Helper;
using Survey.TransitionLogic;
using Color = Android.Graphics.Color;
using Environment = Android.OS.Environment;

namespace talraRel.Android.Activities
{
    [Activity(Label = "Full Size View")]
    public class FullSizeImageViewActivity : Activity
    {
        /// <summary>
        /// These are hand-off slots written by the launching code; OnCreate reads them once, so
        /// they must be set before the activity is started.
        /// </summary>
        public static QuestionModel QUESTION = null;
        public static ImagePage.IImagePageCallback CALLBACK = null;
        public static ITakeMultiImageCallback CAPTURE_CALLBACK = null;
        public static Action addMore = null;

        private QuestionModel question = null;
        private ImagePage.IImagePageCallback callback = null;
        private ITakeMultiImageCallback captureCallback = null;

        private talraRel.Android.Adapters.ImageAdapter adapter;
        private ImageHelper_Android imageHelper;
        private string placeId = null;

        /// <summary>
        /// Capturing is offered only while the activity is alive and a question was handed in.
        /// </summary>
        private bool CanCapture => !IsFinishing && !IsDestroyed && question != null;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            question = QUESTION;
            callback = CALLBACK;
            captureCallback = CAPTURE_CALLBACK;

            // A missing question or callback is reported but does not stop the screen from
            // opening. If both are missing, only "question" is named.
            if (question == null || callback == null)
            {
                var name = question == null ? "question" : "callback";
                TrackingHelper.TrackHandledException($"iSurvey.Android.Activities.FullSizeImageViewActivity - Invalid state, {name} isn't set.");
            }

            SetContentView(Resource.Layout.ActivityFullSizeImage);

            var sectionTitle = FindViewById<TextView>(Resource.Id.textView_section_title);
            var questionTitle = FindViewById<TextView>(Resource.Id.textView_question_title);
            TextView imageCount = FindViewById<TextView>(Resource.Id.textView_image_count);
            var viewPager = FindViewById<talraRel.Android.Views.ViewPagerTouch>(Resource.Id.pager);

            var deleteButton = FindViewById<Button>(Resource.Id.delete_button);
            var addMoreButton = FindViewById<Button>(Resource.Id.addMore_button);

            var overlay = FindViewById<ImageView>(Resource.Id.overlay);
            // Tapping the overlay closes the screen. Finish is skipped when the activity is
            // already finishing or destroyed.
            overlay.Click += delegate
            {
                if (!IsFinishing && !IsDestroyed)
                    Finish();
            };

            // Sets the page shown first; it defaults to 0 when the extra is absent.
            var index = Intent.GetIntExtra("index", 0);
            placeId = Intent.GetStringExtra("dataPlaceId");

            // ToList gives the adapter a separate list from question.images_list. The result is
            // null when the question or its list is null, and the adapter then reports zero pages.
            var images = question?.images_list?.AsNotNull().ToList();
            if (images == null) TrackingHelper.TrackHandledException("iSurvey.Android.Activities.FullSizeImageViewActivity - Images was null.");

            if (question != null)
            {
                sectionTitle.Text = string.IsNullOrEmpty(question.section_name) ? string.Empty : question.section_name;
                questionTitle.Text = string.IsNullOrEmpty(question.description) ? string.Empty : question.description;
            }

            imageCount.Text = images != null ? images.Count().ToString() : string.Empty;

            adapter = new talraRel.Android.Adapters.ImageAdapter(this, images);
            imageHelper = imageHelper ?? new ImageHelper_Android();

            viewPager.Adapter = adapter;
            viewPager.SetCurrentItem(index, true);

            addMoreButton.Click += (object sender, EventArgs e) => CaptureImages();
            addMoreButton.Visibility = CanCapture ? ViewStates.Visible : ViewStates.Gone;

            deleteButton.Click += (object sender, EventArgs e) =>
            {
                // Stops when no valid page is selected. For example, CurrentItem 3 with only 3
                // paths in the question's list returns here.
                if (viewPager == null || viewPager.CurrentItem < 0 || adapter == null || question?.images_list == null || question.images_list.Count() <= viewPager.CurrentItem) return;
                // The stored path is relative; the file is looked up under FilesDir.
                var path = question.images_list.ElementAt(viewPager.CurrentItem);
                try
                {
                    using (var image = new Java.IO.File($"{FilesDir.AbsolutePath}/{path}"))
                    {
                        // If the file is already gone, nothing changes: no list removal, no
                        // callback and no refresh.
                        if (image.Exists())
                        {
                            image.Delete();
                            // Removes the entry from the adapter's own list at the same index.
                            // NotifyDataSetChanged then rebuilds the pages, because the adapter
                            // reports PositionNone for each one.
                            images.RemoveAt(viewPager.CurrentItem);
                            if (callback != null) callback.OnImageDeleted(path);
                            adapter.NotifyDataSetChanged();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is swallowed after tracking, and the code goes on to the
                    // empty-list check.
                    TrackingHelper.TrackHandledException(ex,
                        new Dictionary<string, string>
                        {
                            { "question_id", question?._id },
                            { "file_name", path }
                        });
                }

                // Tests the question's own list, not the local copy the pager uses.
                if (!question.images_list.HasItems())
                {
                    var builder = new AlertDialog.Builder(this)
                        .SetTitle("Alert")
                        .SetMessage("That was the last image.")
                        .SetNegativeButton("Close", delegate
                        {
                            if (!IsFinishing && !IsDestroyed)
                                Finish();
                        })
                        .SetOnCancelListener(new AlertHelper_Android.AlertCancelListener(() =>
                        {
                            if (!IsFinishing && !IsDestroyed)
                                Finish();
                        }));
                    // Without this button, the dialog only offers Close, and cancelling it also
                    // closes the screen.
                    if (CanCapture) builder.SetPositiveButton("Add New Images", (s, args) => CaptureImages());

                    builder.Create();
                    builder.Show();
                }
            };
        }

        /// <summary>
        /// Closes this screen first, then runs the addMore action if one was set.
        /// </summary>
        private void CaptureImages()
        {
            if (!IsFinishing && !IsDestroyed)
                Finish();

            addMore?.Invoke();
        }
    }
}
