// Stand-in for the Android Support library v4 and design parts the app uses (Android.Support.V4.*, Android.Support.Design.Widget): pager, compat helpers, file provider, photo printing, tabs.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Support.V4.View
{
	/// <summary>Makes the pages of a ViewPager.</summary>
	public abstract class PagerAdapter : Java.Lang.Object
	{
		public const int PositionUnchanged = -1;
		public const int PositionNone = -2;

		internal event EventHandler Changed;

		public abstract int Count { get; }

		public abstract bool IsViewFromObject(global::Android.Views.View view, Java.Lang.Object @object);

		public virtual Java.Lang.Object InstantiateItem(global::Android.Views.View container, int position) =>
			throw new Java.Lang.RuntimeException("Required method instantiateItem was not overridden");

		public virtual void DestroyItem(global::Android.Views.View container, int position, Java.Lang.Object @object) =>
			throw new Java.Lang.RuntimeException("Required method destroyItem was not overridden");

		public virtual int GetItemPosition(Java.Lang.Object @object) => PositionUnchanged;

		public virtual Java.Lang.ICharSequence GetPageTitleFormatted(int position) => null;

		public void NotifyDataSetChanged() => Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Pages side by side, one shown: the adapter's pages for the current position and one each
	/// side are made; a page gone from the adapter (PositionNone) is destroyed and made again.
	/// </summary>
	public class ViewPager : ViewGroup
	{
		const int OffscreenPages = 1;

		readonly Dictionary<int, Java.Lang.Object> items = new Dictionary<int, Java.Lang.Object>();
		PagerAdapter adapter;
		int currentItem;

		public ViewPager(Context context) : base(context)
		{
		}

		public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public PagerAdapter Adapter
		{
			get => adapter;
			set
			{
				if (adapter != null)
				{
					adapter.Changed -= OnAdapterChanged;
					foreach (var item in items.ToList())
						adapter.DestroyItem(this, item.Key, item.Value);
					items.Clear();
				}
				adapter = value;
				currentItem = 0;
				if (adapter != null)
				{
					adapter.Changed += OnAdapterChanged;
					Populate();
				}
			}
		}

		public int CurrentItem
		{
			get => currentItem;
			set => SetCurrentItem(value, false);
		}

		public void SetCurrentItem(int item, bool smoothScroll)
		{
			if (adapter == null || adapter.Count <= 0)
				return;
			currentItem = Math.Max(0, Math.Min(item, adapter.Count - 1));
			Populate();
		}

		void OnAdapterChanged(object sender, EventArgs e)
		{
			var moved = new Dictionary<int, Java.Lang.Object>();
			foreach (var item in items.ToList())
			{
				int position = adapter.GetItemPosition(item.Value);
				if (position == PagerAdapter.PositionUnchanged)
					moved[item.Key] = item.Value;
				else if (position == PagerAdapter.PositionNone)
					adapter.DestroyItem(this, item.Key, item.Value);
				else
					moved[position] = item.Value;
			}
			items.Clear();
			foreach (var item in moved)
				items[item.Key] = item.Value;
			currentItem = adapter.Count == 0 ? 0 : Math.Min(currentItem, adapter.Count - 1);
			Populate();
		}

		void Populate()
		{
			int first = Math.Max(0, currentItem - OffscreenPages);
			int last = Math.Min(adapter.Count - 1, currentItem + OffscreenPages);
			foreach (var item in items.Where(i => i.Key < first || i.Key > last).ToList())
			{
				adapter.DestroyItem(this, item.Key, item.Value);
				items.Remove(item.Key);
			}
			for (int position = first; position <= last; position++)
				if (!items.ContainsKey(position))
					items[position] = adapter.InstantiateItem(this, position);
		}
	}

	/// <summary>Elevation and depth only change how a view is drawn, and nothing is drawn here.</summary>
	public static class ViewCompat
	{
		public static void SetElevation(global::Android.Views.View view, float elevation)
		{
		}

		public static void SetTranslationZ(global::Android.Views.View view, float translationZ)
		{
		}
	}
}

namespace Android.Support.V4.Content
{
	public static class ContextCompat
	{
		public static int GetColor(Context context, int id) => context.Resources.GetColor(id);

		/// <summary>A colour resource as a colour drawable; any other drawable resource as a drawable.</summary>
		public static Drawable GetDrawable(Context context, int id)
		{
			switch (ResourceTable.Type(id))
			{
				case null:
					throw new Resources.NotFoundException(id);
				case "color":
					return new ColorDrawable(new Color(context.Resources.GetColor(id)));
				default:
					return new Drawable();
			}
		}
	}

	/// <summary>Shares the app's files with other apps by content URIs, by the paths its manifest's provider names.</summary>
	public class FileProvider : Java.Lang.Object
	{
		public static global::Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) =>
			FileProviderPaths.ToUri(authority, file);
	}
}

namespace Android.Support.V4.Content.Res
{
	public static class ResourcesCompat
	{
		public static int GetColor(Resources res, int id, Java.Lang.Object theme) => res.GetColor(id);
	}
}

namespace Android.Support.V4.Print
{
	/// <summary>Prints a photo: the job goes to the device's print spooler.</summary>
	public class PrintHelper : Java.Lang.Object
	{
		public const int ScaleModeFill = 2;
		public const int ScaleModeFit = 1;

		readonly Context context;

		public PrintHelper(Context context)
		{
			this.context = context;
		}

		public int ScaleMode { get; set; } = ScaleModeFill;

		public void PrintBitmap(string jobName, Bitmap bitmap)
		{
			if (bitmap == null)
				return;
			Host.Record($"print job \"{jobName}\": photo {bitmap.Width}x{bitmap.Height}, {(ScaleMode == ScaleModeFit ? "fit" : "fill")}");
		}
	}
}

namespace Android.Support.Design.Widget
{
	/// <summary>A row of tabs.</summary>
	public class TabLayout : HorizontalScrollView
	{
		public TabLayout(Context context) : base(context)
		{
		}

		public TabLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public sealed class Tab : Java.Lang.Object
		{
		}
	}
}
