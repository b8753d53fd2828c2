// Stands in for Android.Widget: text, image and layout views, adapters and their list views (rows built from the adapter), and toasts (recorded for the host).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
	public enum Orientation { Horizontal = 0, Vertical = 1 }
	public enum ToastLength { Short = 0, Long = 1 }
	public enum LayoutRules { LeftOf = 0, RightOf = 1, Above = 2, Below = 3, AlignParentLeft = 9, AlignParentTop = 10, AlignParentRight = 11, AlignParentBottom = 12, CenterInParent = 13 }

	public class TextView : View
	{
		static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
		string text = "";

		public TextView(Context context) : base(context) { }
		public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		/// <summary>
		/// defStyleAttr is ignored here, unlike Android, where it names a theme attribute whose
		/// style supplies the view's defaults.
		/// </summary>
		public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
		public TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public string Text
		{
			get => text;
			// TextChanged fires only when the new text differs from the old, whereas Android's
			// TextView notifies its text watchers on every SetText.
			set { var old = text; text = value ?? ""; if (old != text) TextChanged?.Invoke(this, EventArgs.Empty); }
		}
		public string Hint { get; set; }
		public InputTypes InputType { get; set; } = InputTypes.ClassText;
		public ImeAction ImeOptions { get; set; }
		public string ImeActionLabel { get; private set; }
		public ImeAction ImeActionId { get; private set; }
		public IKeyListener KeyListener { get; set; } = new TextKeyListener();
		public int MaxLines { get; private set; } = int.MaxValue;
		public Typeface Typeface { get; private set; }
		public Color CurrentTextColor { get; private set; } = Color.Black;

		public event EventHandler TextChanged;
		public event EventHandler<EditorActionEventArgs> EditorAction;

		public void SetSingleLine(bool singleLine) => MaxLines = singleLine ? 1 : int.MaxValue;
		public void SetMaxLines(int maxLines) => MaxLines = maxLines;
		/// <summary>
		/// Does nothing in this stub, whereas on Android it lets long lines run past the view's
		/// width and scroll.
		/// </summary>
		public void SetHorizontallyScrolling(bool whether) { }
		public void SetImeActionLabel(string label, ImeAction actionId) { ImeActionLabel = label; ImeActionId = actionId; }
		public void SetIncludeFontPadding(bool includepad) { }
		public void SetMinHeight(int minHeight) => SetMinimumHeight(minHeight);
		public void SetMinWidth(int minWidth) => SetMinimumWidth(minWidth);
		public void SetTypeface(Typeface tf) => Typeface = tf;
		public void SetTextColor(Color color) => CurrentTextColor = color;

		// The keyboard's action key (Done, Send...): EditorAction handlers, as the IME sends it.
		public bool OnEditorAction(ImeAction actionCode)
		{
			var e = new EditorActionEventArgs(actionCode);
			EditorAction?.Invoke(this, e);
			return e.Handled;
		}

		/// <summary>
		/// Only android:text and android:hint are read from layout XML here, whereas Android
		/// applies every TextView attribute the layout sets.
		/// </summary>
		internal void ApplyAttributes(XElement e)
		{
			if ((string)e.Attribute(android + "text") is string t) Text = ResourceTable.Resolve(t);
			if ((string)e.Attribute(android + "hint") is string h) Hint = ResourceTable.Resolve(h);
		}

		public override string Describe() => base.Describe() + (Text.Length > 0 ? ": " + Text : Hint != null ? " (" + Hint + ")" : "");

		public class EditorActionEventArgs : EventArgs
		{
			public EditorActionEventArgs(ImeAction actionId) { ActionId = actionId; }
			public ImeAction ActionId { get; }
			public bool Handled { get; set; } = true;
		}
	}

	// A text view the user can type into (a null KeyListener makes it read-only to the keyboard).
	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { }
		public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public EditText(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		// What typing does: replaces the text unless no key listener takes keys.
		public bool Type(string value)
		{
			if (KeyListener == null || !Enabled) return false;
			Text = value;
			return true;
		}
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { }
		public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public Button(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
	}

	// A box the user ticks: a tap toggles Checked before the click handlers run.
	public class CheckBox : Button
	{
		public CheckBox(Context context) : base(context) { }

		public bool Checked { get; set; }

		/// <summary>
		/// Unlike Android's CompoundButton, a disabled box here neither toggles nor runs click
		/// handlers. An enabled one returns true even with no click listener, where Android returns
		/// whether a listener ran.
		/// </summary>
		public override bool PerformClick()
		{
			if (!Enabled) return false;
			Checked = !Checked;
			base.PerformClick();
			return true;
		}

		public override string Describe() => (Checked ? "[x] " : "[ ] ") + base.Describe();
	}

	public class ImageView : View
	{
		public ImageView(Context context) : base(context) { }
		public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public ImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		// What it shows: a bitmap, a resource id or a uri.
		public Bitmap ImageBitmap { get; private set; }
		public int ImageResource { get; private set; }
		public Android.Net.Uri ImageUri { get; private set; }
		public ScaleType Scale { get; private set; } = ScaleType.FitCenter;
		public bool AdjustViewBounds { get; private set; }

		public void SetImageBitmap(Bitmap bm) { ImageBitmap = bm; ImageResource = 0; ImageUri = null; }
		public void SetImageResource(int resId) { ImageResource = resId; ImageBitmap = null; ImageUri = null; }
		public void SetImageURI(Android.Net.Uri uri) { ImageUri = uri; ImageBitmap = null; ImageResource = 0; }
		public void SetScaleType(ScaleType scaleType) => Scale = scaleType;
		public void SetAdjustViewBounds(bool adjustViewBounds) => AdjustViewBounds = adjustViewBounds;

		public override string Describe() => base.Describe() + (ImageUri != null ? " [" + ImageUri + "]" : ImageBitmap != null ? $" [bitmap {ImageBitmap.Width}x{ImageBitmap.Height}]" : "");

		public sealed class ScaleType : Java.Lang.Object
		{
			ScaleType() { }
			public static readonly ScaleType FitCenter = new ScaleType();
			public static readonly ScaleType CenterCrop = new ScaleType();
			public static readonly ScaleType FitXy = new ScaleType();
		}
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
		public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public FrameLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }
		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
		public LinearLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public Orientation Orientation { get; set; }

		/// <summary>
		/// Children are stacked from zero by measured size and margins only. Weight, gravity and
		/// padding play no part, unlike in Android's LinearLayout.
		/// </summary>
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			int pos = 0;
			foreach (var c in Children.Where(c => c.Visibility != ViewStates.Gone))
			{
				var m = c.LayoutParameters as MarginLayoutParams;
				if (Orientation == Orientation.Vertical)
				{
					pos += m?.TopMargin ?? 0;
					c.Layout(m?.LeftMargin ?? 0, pos, (m?.LeftMargin ?? 0) + c.MeasuredWidth, pos + c.MeasuredHeight);
					pos += c.MeasuredHeight + (m?.BottomMargin ?? 0);
				}
				else
				{
					pos += m?.LeftMargin ?? 0;
					c.Layout(pos, m?.TopMargin ?? 0, pos + c.MeasuredWidth, (m?.TopMargin ?? 0) + c.MeasuredHeight);
					pos += c.MeasuredWidth + (m?.RightMargin ?? 0);
				}
			}
		}

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
			public float Weight { get; set; }
		}
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context) { }
		public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public RelativeLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
		public RelativeLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
		protected internal override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p) => new LayoutParams(p.Width, p.Height);

		// RightOf places a child after its anchor; the rest sit at their margins.
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			foreach (var c in Children.Where(c => c.Visibility != ViewStates.Gone))
			{
				var p = c.LayoutParameters as LayoutParams;
				var m = c.LayoutParameters as MarginLayoutParams;
				int x = m?.LeftMargin ?? 0, y = m?.TopMargin ?? 0;
				if (p != null && p.rules.TryGetValue(LayoutRules.RightOf, out var anchorId) && FindViewById(anchorId) is View anchor)
					x += anchor.Right;
				c.Layout(x, y, x + c.MeasuredWidth, y + c.MeasuredHeight);
			}
		}

		public new class LayoutParams : MarginLayoutParams
		{
			internal readonly Dictionary<LayoutRules, int> rules = new Dictionary<LayoutRules, int>();
			public LayoutParams(int width, int height) : base(width, height) { }
			public void AddRule(LayoutRules verb) => rules[verb] = -1;
			public void AddRule(LayoutRules verb, int subject) => rules[verb] = subject;
		}
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context) : base(context) { }
		public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class HorizontalScrollView : FrameLayout
	{
		public HorizontalScrollView(Context context) : base(context) { }
		public HorizontalScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public int ScrollX { get; private set; }
		int MaxScroll => Math.Max(0, (GetChildAt(0)?.Width ?? 0) - Width);
		public void ScrollBy(int x, int y) => ScrollX = Math.Clamp(ScrollX + x, 0, MaxScroll);
		public bool FullScroll(FocusSearchDirection direction)
		{
			ScrollX = direction == FocusSearchDirection.Right ? MaxScroll : 0;
			return true;
		}
	}

	public class VideoView : SurfaceView
	{
		public VideoView(Context context) : base(context) { }
		public VideoView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class DatePicker : FrameLayout
	{
		public DatePicker(Context context) : base(context) { }
		public DatePicker(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public int Year { get; private set; } = DateTime.Today.Year;
		public int Month { get; private set; } = DateTime.Today.Month - 1;
		public int DayOfMonth { get; private set; } = DateTime.Today.Day;
		public void UpdateDate(int year, int month, int dayOfMonth) { Year = year; Month = month; DayOfMonth = dayOfMonth; }
	}

	public class TimePicker : FrameLayout
	{
		public TimePicker(Context context) : base(context) { }
		public TimePicker(Context context, IAttributeSet attrs) : base(context, attrs) { }
		/// <summary>
		/// Both start at 0 here, whereas Android's TimePicker starts at the current time.
		/// </summary>
		public int Hour { get; set; }
		public int Minute { get; set; }
	}

	// ----- Adapters and adapter views -----

	public interface IAdapter : IJavaObject
	{
		int Count { get; }
		Java.Lang.Object GetItem(int position);
		long GetItemId(int position);
		View GetView(int position, View convertView, ViewGroup parent);
	}

	public interface IListAdapter : IAdapter { }
	public interface ISpinnerAdapter : IAdapter { }

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
	{
		internal event Action Changed;
		public abstract int Count { get; }
		public abstract Java.Lang.Object GetItem(int position);
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);
		public void NotifyDataSetChanged() => Changed?.Invoke();
	}

	// Rows are a layout (whose TextView shows the item's text) per item.
	public class ArrayAdapter : BaseAdapter
	{
		readonly Context context;
		readonly int resource;
		readonly List<object> items;

		/// <summary>
		/// Both public constructors copy the items, so later changes to the caller's list never
		/// show, even after NotifyDataSetChanged. Android keeps the list it is given.
		/// </summary>
		public ArrayAdapter(Context context, int textViewResourceId, string[] objects) : this(context, textViewResourceId, objects.Cast<object>().ToList()) { }
		public ArrayAdapter(Context context, int textViewResourceId, IList<string> objects) : this(context, textViewResourceId, objects.Cast<object>().ToList()) { }
		ArrayAdapter(Context context, int resource, List<object> items) { this.context = context; this.resource = resource; this.items = items; }

		public override int Count => items.Count;
		public override Java.Lang.Object GetItem(int position) => Java.Lang.Object.Box(items[position]);
		public override long GetItemId(int position) => position;

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var view = convertView ?? LayoutInflater.FromContext(context).Inflate(resource, parent, false);
			// A row whose root is not a TextView is searched depth-first for one, whereas
			// Android's ArrayAdapter without a field id throws unless the row itself is a
			// TextView.
			var text = view as TextView ?? Find<TextView>(view);
			if (text == null) throw new Java.Lang.IllegalStateException("ArrayAdapter requires the resource ID to be a TextView");
			text.Text = items[position]?.ToString();
			return view;
		}

		static T Find<T>(View v) where T : View => v is T t ? t : v is ViewGroup g ? g.Children.Select(Find<T>).FirstOrDefault(x => x != null) : null;
	}

	public abstract class AdapterView : ViewGroup
	{
		protected AdapterView(Context context) : base(context) { }
		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public IOnItemClickListener OnItemClickListener { get; set; }
		public IOnItemSelectedListener OnItemSelectedListener { get; set; }
		public event EventHandler<ItemClickEventArgs> ItemClick;
		public int SelectedItemPosition { get; protected set; } = -1;

		internal abstract IAdapter RawAdapter { get; }

		public Java.Lang.Object GetItemAtPosition(int position) =>
			RawAdapter == null || position < 0 || position >= RawAdapter.Count ? null : RawAdapter.GetItem(position);

		// A tap on a row: the item click listener or ItemClick handlers.
		public bool PerformItemClick(View view, int position, long id)
		{
			if (OnItemClickListener != null) OnItemClickListener.OnItemClick(this, view, position, id);
			else if (ItemClick != null) ItemClick(this, new ItemClickEventArgs(this, view, position, id));
			else return false;
			return true;
		}

		// Rows are the adapter's views, rebuilt when the adapter or its data change.
		internal void Rebuild()
		{
			RemoveAllViews();
			var a = RawAdapter;
			if (a == null) return;
			for (int i = 0; i < a.Count; i++) AddView(a.GetView(i, null, this));
		}

		public interface IOnItemClickListener : IJavaObject { void OnItemClick(AdapterView parent, View view, int position, long id); }
		public interface IOnItemSelectedListener : IJavaObject
		{
			void OnItemSelected(AdapterView parent, View view, int position, long id);
			void OnNothingSelected(AdapterView parent);
		}

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}
	}

	public abstract class AdapterView<T> : AdapterView where T : class, IAdapter
	{
		T adapter;
		protected AdapterView(Context context) : base(context) { }
		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		internal override IAdapter RawAdapter => adapter;

		public T Adapter
		{
			get => adapter;
			set
			{
				if (adapter is BaseAdapter old) old.Changed -= Rebuild;
				adapter = value;
				if (adapter is BaseAdapter b) b.Changed += Rebuild;
				Rebuild();
			}
		}

		public virtual void SetSelection(int position)
		{
			SelectedItemPosition = position;
			// The listener gets the position as the id, whereas Android passes the adapter's
			// GetItemId for that position.
			Android.OS.Looper.MainLooper.Post(() => OnItemSelectedListener?.OnItemSelected(this, GetChildAt(position), position, position), 0);
		}
	}

	public class ListView : AdapterView<IListAdapter>
	{
		public ListView(Context context) : base(context) { }
		public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class GridView : AdapterView<IListAdapter>
	{
		public GridView(Context context) : base(context) { }
		public GridView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class Spinner : AdapterView<ISpinnerAdapter>
	{
		public Spinner(Context context) : base(context) { }
		public Spinner(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			// android:entries: the string array the spinner offers, a text row per item.
			int entries = ResourceTable.Reference(attrs?.GetAttributeValue(null, "entries"));
			if (entries != 0)
			{
				Adapter = new Entries(context, context.Resources.GetStringArray(entries));
				Show(0);
			}
		}

		// A spinner shows its selected item only.
		public override void SetSelection(int position)
		{
			base.SetSelection(position);
			Show(position);
		}

		void Show(int position)
		{
			for (int i = 0; i < ChildCount; i++)
				GetChildAt(i).Visibility = i == position ? ViewStates.Visible : ViewStates.Gone;
		}

		sealed class Entries : BaseAdapter
		{
			readonly Context context;
			readonly string[] items;
			public Entries(Context context, string[] items) { this.context = context; this.items = items; }
			public override int Count => items.Length;
			public override Java.Lang.Object GetItem(int position) => Java.Lang.Object.Box(items[position]);
			public override long GetItemId(int position) => position;
			public override View GetView(int position, View convertView, ViewGroup parent) => new TextView(context) { Text = items[position] };
		}
	}

	// Toasts appear in the host's event list.
	public class Toast : Java.Lang.Object
	{
		readonly string text;
		readonly ToastLength duration;
		Toast(string text, ToastLength duration) { this.text = text; this.duration = duration; }

		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text, duration);
		public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(context.Resources.GetString(resId), duration);
		/// <summary>
		/// Nothing is drawn and the duration is ignored: the text only goes to Host.Record, where
		/// Android would show a timed popup.
		/// </summary>
		public void Show() => Host.Record("toast: " + text);
	}
}
