/*
 * Grid adapter for captured images. It shows each capture's thumbnail, with a check mark and a red
 * border when the capture is selected. Tapping an item toggles its selected flag, redraws the grid
 * and reports the item through ICallback. Update swaps in a whole new item list. Thumbnail Uris
 * are cached by relative thumbnail path, and a missing thumbnail file is reported to tracking when
 * App.User is set. MostRecentSelected returns the thumbnail Uri of the last selected item in list
 * order.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.Runtime;
using Android.Support.V4.Content.Res;
using Android.Views;
using Android.Widget;
using Survey.Helper;
using Survey.TransitionLogic;

namespace talraRel.Android.MultiImage
{
    public class MultiImageAdapter : BaseAdapter, AdapterView.IOnItemClickListener
    {
        private Context context = null;
        private ICallback callback = null;

        private List<CaptureResult> items = null;
        private Dictionary<string, Uri> thumbs = null;

        private Color selectorColor;
        /// <summary>
        /// "Most recent" means last in list order among selected items with a valid thumbnail path,
        /// not the last one tapped.
        /// </summary>
        public Uri MostRecentSelected
        {
            get
            {
                if (!items.HasItems()) return null;
                var item = items.LastOrDefault(x => x.selected && Utilities.IsValid(x.thumbnail_path));
                return item != null ? GetThumbnailUri(item) : null;
            }
        }

        public bool HasItems => items.HasItems();

        public MultiImageAdapter(Context context, ICallback callback)
        {
            this.context = context;
            this.callback = callback;
            thumbs = new Dictionary<string, Uri>();
            var color = ResourcesCompat.GetColor(this.context.Resources, Resource.Color.ButtonRedColor, null);
            selectorColor = new Color(color);
        }

        /// <summary>
        /// Reports zero when no list has been set yet or it is empty.
        /// </summary>
        public override int Count => !items.HasItems() ? 0 : items.Count;

        public override Java.Lang.Object GetItem(int position)
        {
            // Positions past the end yield null rather than throwing.
            if (!items.HasItems() || position >= items.Count) return null;
            return items[position];
        }

        public CaptureResult GetCapture(int position)
        {
            var item = GetItem(position);
            if (item == null) return null;
            return (CaptureResult)item;
        }

        /// <summary>
        /// Uses the position itself as the id, and -1 when there is no item there.
        /// </summary>
        public override long GetItemId(int position)
        {
            if (!items.HasItems() || position >= items.Count) return -1;
            if (GetCapture(position) != null) return position;
            return -1;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // Recycled views are reused as they are, so every field below is reset for each
            // position.
            if (convertView == null)
            {
                var inflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);
                convertView = inflater.Inflate(Resource.Layout.GridItemMultiImage, null);
            }

            var imageView = convertView.FindViewById<ImageView>(Resource.Id.image);
            var borderView = convertView.FindViewById<View>(Resource.Id.border);
            var checkView = convertView.FindViewById<ImageView>(Resource.Id.check);

            var item = GetCapture(position);
            // Passing null clears any image left over from a recycled view.
            if (item != null) imageView.SetImageURI(GetThumbnailUri(item));
            else imageView.SetImageURI(null);

            checkView.Visibility = item != null && item.selected ? ViewStates.Visible : ViewStates.Gone;
            borderView.SetBackgroundColor(item != null && item.selected ? selectorColor : Color.Black);
            return convertView;
        }

        public void OnItemClick(AdapterView parent, View view, int position, long id)
        {
            var item = GetCapture(position);
            if (item != null)
            {
                item.selected = !item.selected;
                NotifyDataSetChanged();
                // The callback runs after the redraw and gets the item with its new selected
                // value.
                if (callback != null) callback.OnCaptureChanged(item);
            }
        }

        public void Update(List<CaptureResult> items)
        {
            // Keeps the caller's list by reference; later changes to it show only after another
            // NotifyDataSetChanged.
            this.items = items;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Looks up the cache first, and on a miss resolves the file under FilesDir. A missing file
        /// caches nothing and returns null, so the lookup and tracking repeat on the next draw.
        /// </summary>
        private Uri GetThumbnailUri(CaptureResult item)
        {
            thumbs = thumbs ?? new Dictionary<string, Uri>();
            if (!thumbs.ContainsKey(item.thumbnail_path))
            {
                using (var thumb = new Java.IO.File($"{context.FilesDir.AbsolutePath}/{item.thumbnail_path}"))
                {
                    if (thumb.Exists())
                    {
                        thumbs[item.thumbnail_path] = ImageHelper_Android.GetUri(context, thumb);
                    }
                    else if (App.User != null)
                    {
                        // True when any current item has the same image_path, including this item
                        // itself while it is still in the list.
                        bool isActive = items.AsNotNull().Any(x => x != null && x.image_path == item.image_path);
                        var ex = new ImageHelperException("Thumbnail path couldn't be resolved in multi-capture.");
                        TrackingHelper.TrackHandledException(ex,
                        new Dictionary<string, string> {
                            { "path", $"{context.FilesDir.AbsolutePath}/{item.thumbnail_path}" },
                            { "is_active", isActive.ToString() }
                        }, TrackingHelper.ExceptionSeverity.Error);
                    }
                }
            }

            // The key is absent only when the thumbnail file did not exist on this or an earlier
            // attempt.
            if (!thumbs.ContainsKey(item.thumbnail_path)) return null;
            return thumbs[item.thumbnail_path];
        }

        public interface ICallback
        {
            void OnCaptureChanged(CaptureResult capture);
        }
    }
}
