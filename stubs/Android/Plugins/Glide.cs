// Stand-in for the Glide image loader (Com.Bumptech.Glide): loads a picture file into an image view, decoding it off the main loop.
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Widget;

namespace Com.Bumptech.Glide
{
	public class Glide : Java.Lang.Object
	{
		public static RequestManager With(Context context) => new RequestManager();
	}

	public class RequestManager : Java.Lang.Object
	{
		public RequestBuilder Load(string path) => new RequestBuilder(path);
	}

	public class RequestBuilder : Java.Lang.Object
	{
		readonly string path;

		internal RequestBuilder(string path)
		{
			this.path = path;
		}

		/// <summary>Decodes the file on a worker thread and shows it in the view on the main loop.</summary>
		public void Into(ImageView view)
		{
			string file = path != null && path.StartsWith("file://") ? path.Substring("file://".Length) : path;
			Task.Run(() =>
			{
				Bitmap bitmap = file == null ? null : BitmapFactory.DecodeFile(file);
				if (bitmap != null)
					new Handler(Looper.MainLooper).Post(() => view.SetImageBitmap(bitmap));
			});
		}
	}
}

namespace ImageViews.Photo
{
	/// <summary>An image view a user can zoom by pinching; nothing is drawn here.</summary>
	public class PhotoView : ImageView
	{
		public PhotoView(Context context) : base(context)
		{
		}
	}
}
