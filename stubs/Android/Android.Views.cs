// Stands in for Android.Views: the view tree (ids, visibility, clicks, focus, touch, a plain measure/layout pass), layout inflation from the app's layout XML, windows, surfaces and their callbacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
	public enum LayerType { None = 0, Software = 1, Hardware = 2 }
	public enum FocusSearchDirection { Backward = 1, Forward = 2, Left = 17, Up = 33, Right = 66, Down = 130 }
	public enum MeasureSpecMode { Unspecified = 0, AtMost = int.MinValue, Exactly = 0x40000000 }
	public enum WindowFeatures { NoTitle = 1 }
	[Flags] public enum WindowManagerFlags { KeepScreenOn = 0x80, Fullscreen = 0x400 }
	public enum SurfaceOrientation { Rotation0 = 0, Rotation90 = 1, Rotation180 = 2, Rotation270 = 3 }
	public enum SurfaceType { Normal = 0, PushBuffers = 3 }
	public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }

	public class View : Java.Lang.Object
	{
		internal readonly Context context;
		internal ViewGroup parent;
		internal bool attached;
		internal IAttributeSet attributes;
		ViewStates visibility;
		bool enabled = true;
		IOnClickListener clickListener;
		IOnTouchListener touchListener;
		ViewGroup.LayoutParams layoutParams;

		public View(Context context) { this.context = context; }
		public View(Context context, IAttributeSet attrs) : this(context) { attributes = attrs; }
		public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs) { }
		public View(IntPtr javaReference, JniHandleOwnership transfer) { }

		public Context Context => context;
		public Resources Resources => context?.Resources ?? Resources.App;
		public int Id { get; set; } = -1;
		public Java.Lang.Object Tag { get; set; }
		public IViewParent Parent => parent;
		public ViewStates Visibility
		{
			get => visibility;
			set { visibility = value; RequestLayout(); }
		}
		public bool Enabled { get => enabled; set => enabled = value; }
		public bool KeepScreenOn { get; set; }
		public bool LongClickable { get; set; }
		public bool SoundEffectsEnabled { get; set; } = true;
		public bool Focusable { get; set; } = true;
		public bool IsFocused { get; private set; }
		public float Alpha { get; set; } = 1f;
		public float Rotation { get; set; }
		public string ContentDescription { get; set; }
		public ViewGroup.LayoutParams LayoutParameters
		{
			get => layoutParams;
			set { layoutParams = value; RequestLayout(); }
		}
		public Android.Graphics.Drawables.Drawable Background { get; private set; }
		public IOnFocusChangeListener OnFocusChangeListener { get; set; }

		public int Left { get; private set; }
		public int Top { get; private set; }
		public int Right { get; private set; }
		public int Bottom { get; private set; }
		public int Width => Right - Left;
		public int Height => Bottom - Top;
		public int MeasuredWidth { get; private set; }
		public int MeasuredHeight { get; private set; }
		public int PaddingLeft { get; private set; }
		public int PaddingTop { get; private set; }
		public int PaddingRight { get; private set; }
		public int PaddingBottom { get; private set; }
		public int MinimumWidth { get; private set; }
		public int MinimumHeight { get; private set; }
		internal string[] autofillHints;

		public const string AutofillHintEmailAddress = "emailAddress";
		public const string AutofillHintName = "name";
		public const string AutofillHintPhone = "phone";
		public const string AutofillHintPostalAddress = "postalAddress";
		public const string AutofillHintPostalCode = "postalCode";

		public event EventHandler Click;
		public event EventHandler<FocusChangeEventArgs> FocusChange;
		public event EventHandler<LayoutChangeEventArgs> LayoutChange;

		public View FindViewById(int id) => FindViewTraversal(id);
		public T FindViewById<T>(int id) where T : View => (T)FindViewTraversal(id);
		internal virtual View FindViewTraversal(int id) => id == Id ? this : null;

		public void SetOnClickListener(IOnClickListener listener) => clickListener = listener;
		public bool HasOnClickListeners => clickListener != null || Click != null;
		public void SetOnTouchListener(IOnTouchListener listener) => touchListener = listener;

		// A tap: the click listener or Click handlers, as a finger lifting on the view does.
		public virtual bool PerformClick()
		{
			// Disabled views return false here without calling any listener, whereas Android's
			// performClick calls the click listener whether or not the view is enabled.
			if (!enabled) return false;
			if (clickListener != null) clickListener.OnClick(this);
			else if (Click != null) Click(this, EventArgs.Empty);
			else return false;
			return true;
		}

		// Delivers a touch event: the touch listener first, then OnTouchEvent.
		public virtual bool DispatchTouchEvent(MotionEvent e)
		{
			if (touchListener != null && enabled && touchListener.OnTouch(this, e)) return true;
			return OnTouchEvent(e);
		}

		public virtual bool OnTouchEvent(MotionEvent e)
		{
			if (e.Action == MotionEventActions.Up && (clickListener != null || Click != null)) return PerformClick();
			// A disabled view with click handlers returns false here, while Android's onTouchEvent
			// still consumes the event for a disabled clickable view. An Up also clicks here
			// without the pressed-state and bounds checks Android makes.
			return enabled && (clickListener != null || Click != null);
		}

		public bool RequestFocus() => RequestFocus(FocusSearchDirection.Down, null);
		public virtual bool RequestFocus(FocusSearchDirection direction, Rect previouslyFocusedRect)
		{
			if (!Focusable || visibility != ViewStates.Visible) return false;
			var root = this as View;
			while (root.parent != null) root = root.parent;
			root.ClearFocusTree(this);
			if (!IsFocused) SetFocused(true);
			return true;
		}

		public void ClearFocus() { if (IsFocused) SetFocused(false); }

		void SetFocused(bool focused)
		{
			IsFocused = focused;
			OnFocusChangeListener?.OnFocusChange(this, focused);
			FocusChange?.Invoke(this, new FocusChangeEventArgs(focused));
		}

		internal virtual void ClearFocusTree(View except) { if (this != except && IsFocused) SetFocused(false); }

		public void SetPadding(int left, int top, int right, int bottom) { PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom; }
		public void SetMinimumWidth(int minWidth) => MinimumWidth = minWidth;
		public void SetMinimumHeight(int minHeight) => MinimumHeight = minHeight;
		public void SetBackground(Android.Graphics.Drawables.Drawable background) => Background = background;
		public void SetBackgroundColor(Color color) => Background = new Android.Graphics.Drawables.ColorDrawable(color);
		public void SetBackgroundResource(int resid) => Background = new Android.Graphics.Drawables.ResourceDrawable(resid);
		/// <summary>
		/// Empty body: the layer type is neither stored nor used, while Android records it and may
		/// render the view through an offscreen layer.
		/// </summary>
		public void SetLayerType(LayerType layerType, Paint paint) { }
		public void SetAutofillHints(params string[] hints) => autofillHints = hints;

		// ----- Measure and layout: sizes come from the specs and layout params; nothing is drawn. -----

		public static class MeasureSpec
		{
			public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & 0x3FFFFFFF) | (int)mode;
			public static int GetSize(int measureSpec) => measureSpec & 0x3FFFFFFF;
			public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000));
		}

		public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);

		protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) =>
			SetMeasuredDimension(DefaultSize(MinimumWidth, widthMeasureSpec), DefaultSize(MinimumHeight, heightMeasureSpec));

		static int DefaultSize(int size, int spec) => MeasureSpec.GetMode(spec) == MeasureSpecMode.Unspecified ? size : MeasureSpec.GetSize(spec);

		protected void SetMeasuredDimension(int measuredWidth, int measuredHeight) { MeasuredWidth = measuredWidth; MeasuredHeight = measuredHeight; }

		public void Layout(int l, int t, int r, int b)
		{
			bool changed = l != Left || t != Top || r != Right || b != Bottom;
			int ol = Left, ot = Top, or = Right, ob = Bottom;
			Left = l; Top = t; Right = r; Bottom = b;
			OnLayout(changed, l, t, r, b);
			if (changed) LayoutChange?.Invoke(this, new LayoutChangeEventArgs(l, t, r, b, ol, ot, or, ob));
		}

		protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }

		public void RequestLayout()
		{
			var root = this;
			while (root.parent != null) root = root.parent;
			// Measure and layout run at once here, and only when the root is attached and has
			// already been laid out to a positive width. Android's requestLayout only schedules a
			// traversal for a later frame.
			if (root.attached && root.Width > 0) root.LayoutAsRoot(root.Width, root.Height);
		}

		internal void LayoutAsRoot(int width, int height)
		{
			Measure(MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly));
			Layout(0, 0, width, height);
		}

		/// <summary>
		/// Does nothing here, while Android schedules a redraw of the view.
		/// </summary>
		public void Invalidate() { }
		/// <summary>
		/// Empty body, so nothing is painted, while Android's View.draw paints the background and
		/// the content.
		/// </summary>
		public virtual void Draw(Canvas canvas) { }
		public bool Post(Action action) => Looper.MainLooper.Post(action, 0);

		// ----- Window attachment -----

		internal virtual void DispatchAttached(bool isAttached)
		{
			if (attached == isAttached) return;
			attached = isAttached;
			if (isAttached) OnAttachedToWindow(); else OnDetachedFromWindow();
		}

		protected virtual void OnAttachedToWindow() { }
		protected virtual void OnDetachedFromWindow() { }
		public bool IsAttachedToWindow => attached;

		// Visible text of this view for a host's screen dump (TextView and its kin override).
		public virtual string Describe() => GetType().Name + (Id > 0 ? " #" + ResourceTable.Name(Id, "id") : "");

		public interface IOnClickListener : IJavaObject { void OnClick(View v); }
		public interface IOnTouchListener : IJavaObject { bool OnTouch(View v, MotionEvent e); }
		public interface IOnFocusChangeListener : IJavaObject { void OnFocusChange(View v, bool hasFocus); }

		public class FocusChangeEventArgs : EventArgs
		{
			public FocusChangeEventArgs(bool hasFocus) { HasFocus = hasFocus; }
			public bool HasFocus { get; }
		}

		public class LayoutChangeEventArgs : EventArgs
		{
			public LayoutChangeEventArgs(int l, int t, int r, int b, int ol, int ot, int or, int ob)
			{ Left = l; Top = t; Right = r; Bottom = b; OldLeft = ol; OldTop = ot; OldRight = or; OldBottom = ob; }
			public int Left { get; } public int Top { get; } public int Right { get; } public int Bottom { get; }
			public int OldLeft { get; } public int OldTop { get; } public int OldRight { get; } public int OldBottom { get; }
		}
	}

	public interface IViewParent : IJavaObject { }

	public class ViewGroup : View, IViewParent
	{
		readonly List<View> children = new List<View>();

		public ViewGroup(Context context) : base(context) { }
		public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
		public ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public int ChildCount => children.Count;
		public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

		public void AddView(View child) => AddView(child, -1, child.LayoutParameters);
		public void AddView(View child, int index) => AddView(child, index, child.LayoutParameters);
		public void AddView(View child, LayoutParams @params) => AddView(child, -1, @params);
		public void AddView(View child, int width, int height) => AddView(child, -1, new LayoutParams(width, height));

		public virtual void AddView(View child, int index, LayoutParams @params)
		{
			if (child.parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
			if (@params != null) child.LayoutParameters = @params;
			else if (child.LayoutParameters == null) child.LayoutParameters = GenerateDefaultLayoutParams();
			children.Insert(index < 0 || index > children.Count ? children.Count : index, child);
			child.parent = this;
			if (attached) child.DispatchAttached(true);
			RequestLayout();
		}

		protected virtual LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);

		// The parent's own kind of layout params for a child inflated into it (Android's generateLayoutParams).
		protected internal virtual LayoutParams GenerateLayoutParams(LayoutParams p) => p;

		public virtual void RemoveView(View view)
		{
			if (!children.Remove(view)) return;
			view.parent = null;
			view.DispatchAttached(false);
			RequestLayout();
		}

		public void RemoveAllViews()
		{
			foreach (var c in children.ToList()) RemoveView(c);
		}

		internal IReadOnlyList<View> Children => children;

		internal override View FindViewTraversal(int id)
		{
			if (id == Id) return this;
			foreach (var c in children)
			{
				var v = c.FindViewTraversal(id);
				if (v != null) return v;
			}
			return null;
		}

		internal override void ClearFocusTree(View except)
		{
			base.ClearFocusTree(except);
			foreach (var c in children) c.ClearFocusTree(except);
		}

		internal override void DispatchAttached(bool isAttached)
		{
			base.DispatchAttached(isAttached);
			foreach (var c in children.ToList()) c.DispatchAttached(isAttached);
		}

		/// <summary>
		/// There is no hit test here: the group hands the event to its own touch listener and
		/// OnTouchEvent and never to a child. Android first offers the event to the child under the
		/// touch point.
		/// </summary>
		public override bool DispatchTouchEvent(MotionEvent e) => OnInterceptTouchEvent(e) ? OnTouchEvent(e) : base.DispatchTouchEvent(e);
		public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;
		protected virtual bool DrawChild(Canvas canvas, View child, long drawingTime) { child.Draw(canvas); return false; }

		// Children fill what their params ask: MATCH_PARENT the parent's size, a fixed size that size, WRAP_CONTENT their own measure.
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
			foreach (var c in children.Where(c => c.Visibility != ViewStates.Gone))
				c.Measure(ChildSpec(c.LayoutParameters?.Width ?? LayoutParams.WrapContent, MeasuredWidth),
					ChildSpec(c.LayoutParameters?.Height ?? LayoutParams.WrapContent, MeasuredHeight));
		}

		/// <summary>
		/// Padding and margins are not subtracted as they are in Android's getChildMeasureSpec, so
		/// a WRAP_CONTENT child of a 1080-wide parent gets AT_MOST 1080.
		/// </summary>
		static int ChildSpec(int size, int parent) =>
			size == LayoutParams.MatchParent ? MeasureSpec.MakeMeasureSpec(parent, MeasureSpecMode.Exactly)
			: size >= 0 ? MeasureSpec.MakeMeasureSpec(size, MeasureSpecMode.Exactly)
			: MeasureSpec.MakeMeasureSpec(parent, MeasureSpecMode.AtMost);

		/// <summary>
		/// Android's ViewGroup leaves onLayout abstract. Here each child that is not gone sits at
		/// its left and top margins with its measured size, so the children pile up at the top-left
		/// corner.
		/// </summary>
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			foreach (var c in children.Where(c => c.Visibility != ViewStates.Gone))
			{
				var m = c.LayoutParameters as MarginLayoutParams;
				int x = m?.LeftMargin ?? 0, y = m?.TopMargin ?? 0;
				c.Layout(x, y, x + c.MeasuredWidth, y + c.MeasuredHeight);
			}
		}

		public override string Describe() => base.Describe() + " (" + children.Count + ")";

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int FillParent = -1;
			public const int WrapContent = -2;
			public LayoutParams(int width, int height) { Width = width; Height = height; }
			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height) { }
			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }
			public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
		}
	}

	public sealed class MotionEvent : Java.Lang.Object
	{
		readonly float x, y;
		MotionEvent(MotionEventActions action, float x, float y) { Action = action; this.x = x; this.y = y; }
		/// <summary>
		/// Only the action and position are kept; downTime, eventTime and metaState are dropped,
		/// unlike Android's obtain.
		/// </summary>
		public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) => new MotionEvent(action, x, y);
		public MotionEventActions Action { get; }
		public float GetX() => x;
		public float GetY() => y;
	}

	public class GestureDetector : Java.Lang.Object
	{
		readonly SimpleOnGestureListener listener;
		long lastDown = -1000;
		public GestureDetector(Context context, SimpleOnGestureListener listener) { this.listener = listener; }

		public bool OnTouchEvent(MotionEvent e)
		{
			// Only Down events count here. Two Downs within 300 ms of uptime give OnDoubleTap, and
			// the second resets the clock, so a third Down starts afresh. Android's scroll, fling,
			// long-press and single-tap callbacks never fire.
			if (e.Action != MotionEventActions.Down) return false;
			var handled = listener.OnDown(e);
			var now = Looper.MainLooper.UptimeMillis;
			if (now - lastDown < 300) { handled |= listener.OnDoubleTap(e); now = -1000; }
			lastDown = now;
			return handled;
		}

		public class SimpleOnGestureListener : Java.Lang.Object
		{
			public virtual bool OnDown(MotionEvent e) => false;
			public virtual bool OnDoubleTap(MotionEvent e) => false;
		}
	}

	// Builds views from the app's layout files (Resources/layout/<name>.xml), elements by class name, android:id through the app's Resource.Id.
	public class LayoutInflater : Java.Lang.Object
	{
		static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
		readonly Context context;
		internal LayoutInflater(Context context) { this.context = context; }

		public static LayoutInflater FromContext(Context context) => (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);

		public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			var file = ResourceTable.File(resource, "layout")
				?? throw new Resources.NotFoundException(resource);
			var doc = XDocument.Load(file);
			var top = doc.Root;
			if (top.Name.LocalName == "merge")
			{
				if (root == null || !attachToRoot) throw new InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
				foreach (var e in top.Elements()) Add(root, Create(e));
				return root;
			}
			var view = Create(top);
			if (root != null && attachToRoot) { Add(root, view); return root; }
			return view;
		}

		void Add(ViewGroup parent, View child) => parent.AddView(child);

		View Create(XElement e)
		{
			// <include> and the other special tags are looked up as class names here, while
			// Android's inflater expands them.
			var name = e.Name.LocalName == "view" ? (string)e.Attribute("class") : e.Name.LocalName;
			var type = FindType(name) ?? throw new InflateException("Binary XML file: Error inflating class " + name);
			var attrs = new AttributeSet(e);
			var view = (View)(type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) }) is ConstructorInfo c2
				? c2.Invoke(new object[] { context, attrs })
				: type.GetConstructor(new[] { typeof(Context) })?.Invoke(new object[] { context })
				?? throw new InflateException("No constructor (Context[, IAttributeSet]) on " + type.FullName));
			view.attributes = attrs;
			var id = ResourceTable.Reference((string)e.Attribute(android + "id"));
			if (id != 0) view.Id = id;
			// Every view gets MarginLayoutParams with zero margins, because layout_margin
			// attributes are not read. Android builds these from the attributes through the
			// parent's generateLayoutParams.
			view.LayoutParameters = new ViewGroup.MarginLayoutParams(Dimension((string)e.Attribute(android + "layout_width")), Dimension((string)e.Attribute(android + "layout_height")));
			if ((string)e.Attribute(android + "visibility") is string vis)
				view.Visibility = vis == "gone" ? ViewStates.Gone : vis == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
			if ((string)e.Attribute(android + "enabled") == "false") view.Enabled = false;
			if ((string)e.Attribute(android + "contentDescription") is string cd) view.ContentDescription = ResourceTable.Resolve(cd);
			(view as Widget.TextView)?.ApplyAttributes(e);
			if (view is ViewGroup group)
				foreach (var child in e.Elements()) { var v = Create(child); v.LayoutParameters = group.GenerateLayoutParams(v.LayoutParameters); group.AddView(v); }
			return view;
		}

		static int Dimension(string value)
		{
			if (value == null || value == "wrap_content") return ViewGroup.LayoutParams.WrapContent;
			if (value == "match_parent" || value == "fill_parent") return ViewGroup.LayoutParams.MatchParent;
			var digits = new string(value.TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray());
			return float.TryParse(digits, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f)
				? (int)(value.EndsWith("dp") || value.EndsWith("dip") || value.EndsWith("sp") ? f * 2 : f) : ViewGroup.LayoutParams.WrapContent;
		}

		static readonly string[] platformNamespaces = { "Android.Widget", "Android.Views", "Android.Webkit" };

		static Type FindType(string name)
		{
			var asms = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic);
			if (!name.Contains('.'))
				return platformNamespaces.Select(ns => typeof(View).Assembly.GetType(ns + "." + name)).FirstOrDefault(t => t != null);
			// A class named by its full name: the app's own (Xamarin lower-cases namespaces in layouts), or a library's.
			foreach (var a in new[] { Host.AppAssembly }.Concat(asms).Where(a => a != null).Distinct())
			{
				Type[] types;
				try { types = a.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
				var t = types.FirstOrDefault(t => typeof(View).IsAssignableFrom(t) && string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase));
				if (t != null) return t;
			}
			var last = name.Substring(name.LastIndexOf('.') + 1);
			return platformNamespaces.Select(ns => typeof(View).Assembly.GetType(ns + "." + last)).FirstOrDefault(t => t != null);
		}

		sealed class AttributeSet : Java.Lang.Object, IAttributeSet
		{
			readonly List<XAttribute> list;
			public AttributeSet(XElement e) { list = e.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList(); }
			public int AttributeCount => list.Count;
			public string GetAttributeName(int index) => list[index].Name.LocalName;
			public string GetAttributeValue(int index) => list[index].Value;
			public string GetAttributeValue(string namespaceUri, string name) =>
				list.FirstOrDefault(a => a.Name.LocalName == name && (namespaceUri == null || a.Name.NamespaceName == namespaceUri))?.Value;
		}
	}

	public class InflateException : Java.Lang.RuntimeException
	{
		public InflateException(string message) : base(message) { }
	}

	// An activity's window: holds the content view; attaching it attaches the tree and lays it out at the display's size.
	public sealed class Window : Java.Lang.Object
	{
		readonly Context context;
		internal Window(Context context) { this.context = context; }
		public WindowManagerFlags Flags { get; private set; }
		public View ContentView { get; private set; }
		/// <summary>
		/// The decor view is the content view itself, while Android wraps the content in a separate
		/// decor view.
		/// </summary>
		public View DecorView => ContentView;

		/// <summary>
		/// The flags are only recorded here. Android applies them to the window, for example
		/// keeping the screen on or going fullscreen.
		/// </summary>
		public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
		public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;

		internal void SetContentView(View view)
		{
			ContentView?.DispatchAttached(false);
			ContentView = view;
			if (view == null) return;
			view.LayoutParameters ??= new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
			view.DispatchAttached(true);
			var d = Display.Default;
			view.LayoutAsRoot(d.Width, d.Height);
		}
	}

	public interface IWindowManager : IJavaObject
	{
		Display DefaultDisplay { get; }
	}

	sealed class WindowManager : Java.Lang.Object, IWindowManager
	{
		public Display DefaultDisplay => Display.Default;
	}

	public sealed class Display : Java.Lang.Object
	{
		internal static readonly Display Default = new Display();
		public SurfaceOrientation Rotation { get; internal set; } = SurfaceOrientation.Rotation0;
		/// <summary>
		/// The size is fixed at 1080 by 1920 here, while Android reports the real display's size.
		/// </summary>
		internal int Width => 1080;
		internal int Height => 1920;
	}

	public sealed class Surface : Java.Lang.Object
	{
		internal Surface(object owner) { Owner = owner; }
		internal object Owner { get; }
	}

	public interface ISurfaceHolder : IJavaObject
	{
		Surface Surface { get; }
		void AddCallback(ISurfaceHolderCallback callback);
		void RemoveCallback(ISurfaceHolderCallback callback);
		void SetType(SurfaceType type);
	}

	public interface ISurfaceHolderCallback : IJavaObject
	{
		void SurfaceChanged(ISurfaceHolder holder, [GeneratedEnum] Format format, int width, int height);
		void SurfaceCreated(ISurfaceHolder holder);
		void SurfaceDestroyed(ISurfaceHolder holder);
	}

	// A surface is created when the view is attached to a window, and destroyed when it is detached.
	public class SurfaceView : View
	{
		readonly SurfaceHolder holder;
		public SurfaceView(Context context) : base(context) { holder = new SurfaceHolder(this); }
		public SurfaceView(Context context, IAttributeSet attrs) : base(context, attrs) { holder = new SurfaceHolder(this); }

		public ISurfaceHolder Holder => holder;

		protected override void OnAttachedToWindow() { base.OnAttachedToWindow(); holder.Create(); }
		protected override void OnDetachedFromWindow() { holder.Destroy(); base.OnDetachedFromWindow(); }

		sealed class SurfaceHolder : Java.Lang.Object, ISurfaceHolder
		{
			readonly SurfaceView view;
			readonly List<ISurfaceHolderCallback> callbacks = new List<ISurfaceHolderCallback>();
			Surface surface;
			public SurfaceHolder(SurfaceView view) { this.view = view; }
			public Surface Surface => surface;
			public void SetType(SurfaceType type) { }
			public void RemoveCallback(ISurfaceHolderCallback callback) => callbacks.Remove(callback);

			public void AddCallback(ISurfaceHolderCallback callback)
			{
				callbacks.Add(callback);
				// A callback added after the surface exists is sent SurfaceCreated and
				// SurfaceChanged on the main loop. Android's addCallback only adds it to the list.
				if (surface != null) Looper.MainLooper.Post(() => { callback.SurfaceCreated(this); callback.SurfaceChanged(this, Format.Rgb565, view.Width, view.Height); }, 0);
			}

			internal void Create()
			{
				surface = new Surface(view);
				Looper.MainLooper.Post(() =>
				{
					if (surface == null) return;
					foreach (var c in callbacks.ToList()) c.SurfaceCreated(this);
					foreach (var c in callbacks.ToList()) c.SurfaceChanged(this, Format.Rgb565, view.Width, view.Height);
				}, 0);
			}

			internal void Destroy()
			{
				if (surface == null) return;
				foreach (var c in callbacks.ToList()) c.SurfaceDestroyed(this);
				surface = null;
			}
		}
	}

	// Its SurfaceTexture appears when attached, and takes the camera's preview frames (see Camera.SetPreviewTexture).
	public class TextureView : View
	{
		ISurfaceTextureListener listener;
		public TextureView(Context context) : base(context) { }
		public TextureView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public SurfaceTexture SurfaceTexture { get; private set; }
		public ISurfaceTextureListener SurfaceTextureListener
		{
			get => listener;
			// Setting a listener while a texture exists announces that texture to it again, while
			// Android's setter only stores the listener.
			set { listener = value; if (SurfaceTexture != null) Announce(); }
		}

		protected override void OnAttachedToWindow()
		{
			base.OnAttachedToWindow();
			SurfaceTexture = new SurfaceTexture(0);
			Announce();
		}

		void Announce()
		{
			var st = SurfaceTexture;
			Looper.MainLooper.Post(() => { if (SurfaceTexture == st) listener?.OnSurfaceTextureAvailable(st, Width, Height); }, 0);
		}

		protected override void OnDetachedFromWindow()
		{
			var st = SurfaceTexture;
			SurfaceTexture = null;
			// The listener's return value is ignored here, while Android releases the texture when
			// the listener returns true.
			if (st != null) listener?.OnSurfaceTextureDestroyed(st);
			base.OnDetachedFromWindow();
		}

		public Bitmap GetBitmap(int width, int height) => GetBitmap(Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888));

		// The frame now shown: the camera's last preview picture scaled into the bitmap, else blank.
		public Bitmap GetBitmap(Bitmap bitmap)
		{
			var frame = SurfaceTexture?.Frame;
			if (frame != null) new Canvas(bitmap).DrawBitmap(frame, null, new Rect(0, 0, bitmap.Width, bitmap.Height), null);
			return bitmap;
		}

		public interface ISurfaceTextureListener : IJavaObject
		{
			void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height);
			bool OnSurfaceTextureDestroyed(SurfaceTexture surface);
			void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height);
			void OnSurfaceTextureUpdated(SurfaceTexture surface);
		}
	}
}

namespace Android.Views.InputMethods
{
	public enum ImeAction { None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6 }
}

namespace Android.Views.Animations
{
	public interface IInterpolator : IJavaObject
	{
		float GetInterpolation(float input);
	}

	public class DecelerateInterpolator : Java.Lang.Object, IInterpolator
	{
		readonly float factor = 1f;
		public DecelerateInterpolator() { }
		public DecelerateInterpolator(float factor) { this.factor = factor; }
		public float GetInterpolation(float input) => factor == 1f ? 1f - (1f - input) * (1f - input) : 1f - (float)Math.Pow(1f - input, 2 * factor);
	}
}
