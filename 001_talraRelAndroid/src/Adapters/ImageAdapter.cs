/*
 * Serves a question's image files to a ViewPager, one zoomable PhotoView per page, loaded through
 * Glide from the app's files directory. Two caches are kept: absolute path to content Uri, and
 * live view to the Uri it was given. A Uri is created on the first instantiation of a path and
 * reused later. DestroyItem drops the view from the map, and once no other live view holds that
 * Uri, it removes the Uri from the path cache and disposes it.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Net;
using Android.Runtime;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;
using Com.Bumptech.Glide;
using ImageViews.Photo;
using Survey.Helper;

namespace talraRel.Android.Adapters
{
    class ImageAdapter : PagerAdapter
    {
        private Context context = null;
        private List<string> images = null;
        private Dictionary<ImageView, Uri> imageViews = null;
        private Dictionary<string, Uri> uris = null;

        public ImageAdapter(Context context, List<string> images)
        {
            this.context = context;
            this.images = images;
        }

        /// <summary>
        /// Reports zero pages when the list is null.
        /// </summary>
        public override int Count => images?.Count ?? 0;

        public override Java.Lang.Object InstantiateItem(View container, int position)
        {
            var layoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);

            PhotoView imageView = new PhotoView(context);
            imageView.SetScaleType(ImageView.ScaleType.FitCenter);
            imageView.LayoutParameters = layoutParams;

            Uri imageUri = null;
            // The cache key is the absolute path, FilesDir plus the stored relative name.
            var path = $"{context.FilesDir.AbsolutePath}/{images[position]}";
            if (uris != null && uris.ContainsKey(path)) imageUri = uris[path];
            if (imageUri == null)
            {
                using (Java.IO.File image = new Java.IO.File(path))
                {
                    imageUri = ImageHelper_Android.GetUri(context, image);
                }
                uris = uris ?? new Dictionary<string, Uri>();
                // Add cannot collide here, because this branch runs only when the path is absent
                // or cached with a null Uri.
                uris.Add(path, imageUri);
            }

            // Glide loads from the file path; the Uri is only kept for GetUri lookups and
            // disposal.
            Glide.With(context).Load(path).Into(imageView);

            var viewPager = container.JavaCast<ViewPager>();
            viewPager.AddView(imageView);

            imageViews = imageViews ?? new Dictionary<ImageView, Uri>();
            imageViews.Add(imageView, imageUri);
            return imageView;
        }

        public override void DestroyItem(View container, int position, Java.Lang.Object view)
        {
            if (container == null || view == null) return;
            var viewPager = container.JavaCast<ViewPager>();
            var imageView = (ImageView)view;
            if (imageView != null)
            {
                viewPager.RemoveView(imageView);
                if (imageViews != null && imageViews.ContainsKey(imageView))
                {
                    var uri = imageViews[imageView];
                    imageViews.Remove(imageView);
                    // Two live views share a Uri when a path is instantiated again before its
                    // older page is destroyed, so the Uri is kept until the last one goes.
                    if (!imageViews.Values.Any(x => x == uri))
                    {
                        // Without a path cache, a default pair with an empty key is used, so
                        // nothing is removed.
                        KeyValuePair<string, Uri> pair = uris == null ? new KeyValuePair<string, Uri>("", null) : uris.FirstOrDefault(x => x.Value == uri);
                        if (!string.IsNullOrEmpty(pair.Key)) uris.Remove(pair.Key);
                        uri.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Returning PositionNone makes the pager discard and recreate every page after
        /// NotifyDataSetChanged, which keeps pages in step with deletions.
        /// </summary>
        public override int GetItemPosition(Java.Lang.Object view)
        {
            return PositionNone;
        }

        public override bool IsViewFromObject(View view, Java.Lang.Object obj)
        {
            return view == obj;
        }

        public override Java.Lang.ICharSequence GetPageTitleFormatted(int position)
        {
            return new Java.Lang.String((position + 1).ToString());
        }

        /// <summary>
        /// Expects the same absolute path used as the cache key, not the relative file name. It
        /// returns null for a path never instantiated or already released.
        /// </summary>
        public Uri GetUri(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || uris == null || !uris.ContainsKey(fileName)) return null;
            return uris[fileName];
        }
    }
}
