// Stand-in for the renderer base classes of Xamarin.Forms.Platform.Android (+ .AppCompat) that the app's renderers derive from; no renderer is made or drawn here.
using System;
using System.ComponentModel;
using Android.Content;
using Android.Support.Design.Widget;
using Android.Views;
using Android.Widget;
using AView = Android.Views.View;

namespace Xamarin.Forms.Platform.Android
{
	public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
	{
		public ElementChangedEventArgs(TElement oldElement, TElement newElement)
		{
			OldElement = oldElement;
			NewElement = newElement;
		}

		public TElement NewElement { get; private set; }

		public TElement OldElement { get; private set; }
	}

	/// <summary>The native view group standing for a Forms element.</summary>
	public abstract class VisualElementRenderer<TElement> : ViewGroup where TElement : VisualElement
	{
		protected VisualElementRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use VisualElementRenderer(Context) instead.")]
		protected VisualElementRenderer() : base(Forms.Context)
		{
		}

		public TElement Element { get; private set; }

		/// <summary>Puts the element in this renderer: its changes reach OnElementPropertyChanged from then on.</summary>
		public void SetElement(TElement element)
		{
			TElement old = Element;
			if (old != null)
				old.PropertyChanged -= OnElementPropertyChanged;
			Element = element;
			if (element != null)
				element.PropertyChanged += OnElementPropertyChanged;
			OnElementChanged(new ElementChangedEventArgs<TElement>(old, element));
		}

		protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
		{
		}

		protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
		}

		/// <summary>
		/// Empty in this stub, so the native control is never laid out, whereas Xamarin.Forms sizes
		/// the control to the element's bounds here.
		/// </summary>
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}
	}

	/// <summary>A renderer whose element is shown by one native control.</summary>
	public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
	{
		protected ViewRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use ViewRenderer(Context) instead.")]
		protected ViewRenderer()
		{
		}

		public TNativeView Control { get; private set; }

		protected void SetNativeControl(TNativeView control)
		{
			if (Control != null)
				RemoveView(Control);
			Control = control;
			if (control != null)
				AddView(control);
		}
	}

	/// <summary>
	/// This renderer, and the others here that don't override OnElementChanged, never make a native
	/// control, so Control stays null. The Xamarin.Forms renderers create their native view when an
	/// element is set.
	/// </summary>
	public class EntryRenderer : ViewRenderer<Entry, EditText>
	{
		public EntryRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use EntryRenderer(Context) instead.")]
		public EntryRenderer()
		{
		}
	}

	public class EditorRenderer : ViewRenderer<Editor, EditText>
	{
		public EditorRenderer(Context context) : base(context)
		{
		}

		/// <summary>The editor's native text field, made with its first element and holding its text.</summary>
		protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
		{
			if (Control == null && e.NewElement != null)
				SetNativeControl(new EditText(Context));
			// The text is copied only once, when the element is set, whereas Xamarin.Forms also
			// keeps the native text and the element's Text in step as either one changes.
			if (Control != null && e.NewElement != null)
				Control.Text = e.NewElement.Text;
			base.OnElementChanged(e);
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use EditorRenderer(Context) instead.")]
		public EditorRenderer()
		{
		}
	}

	public class LabelRenderer : ViewRenderer<Label, TextView>
	{
		public LabelRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use LabelRenderer(Context) instead.")]
		public LabelRenderer()
		{
		}
	}

	public class ButtonRenderer : ViewRenderer<Button, global::Android.Widget.Button>
	{
		public ButtonRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use ButtonRenderer(Context) instead.")]
		public ButtonRenderer()
		{
		}
	}

	public class BoxRenderer : VisualElementRenderer<BoxView>
	{
		public BoxRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use BoxRenderer(Context) instead.")]
		public BoxRenderer()
		{
		}
	}

	public class ImageRenderer : ViewRenderer<Image, ImageView>
	{
		public ImageRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use ImageRenderer(Context) instead.")]
		public ImageRenderer()
		{
		}
	}

	public class ListViewRenderer : ViewRenderer<ListView, global::Android.Widget.ListView>
	{
		public ListViewRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use ListViewRenderer(Context) instead.")]
		public ListViewRenderer()
		{
		}
	}

	public class PageRenderer : VisualElementRenderer<Page>
	{
		public PageRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use PageRenderer(Context) instead.")]
		public PageRenderer()
		{
		}
	}

	public class ScrollViewRenderer : VisualElementRenderer<ScrollView>
	{
		public ScrollViewRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use ScrollViewRenderer(Context) instead.")]
		public ScrollViewRenderer()
		{
		}
	}

	public class DatePickerRenderer : ViewRenderer<DatePicker, EditText>
	{
		public DatePickerRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use DatePickerRenderer(Context) instead.")]
		public DatePickerRenderer()
		{
		}
	}

	public class TimePickerRenderer : ViewRenderer<TimePicker, EditText>
	{
		public TimePickerRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use TimePickerRenderer(Context) instead.")]
		public TimePickerRenderer()
		{
		}
	}

	public class WebViewRenderer : ViewRenderer<WebView, global::Android.Webkit.WebView>
	{
		public WebViewRenderer(Context context) : base(context)
		{
		}

		/// <summary>The native web view, made with the first element and showing its page (HTML or URL).</summary>
		protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
		{
			if (Control == null && e.NewElement != null)
				SetNativeControl(new global::Android.Webkit.WebView(Context));
			// The page loads only when an element is set, whereas Xamarin.Forms also reloads it
			// when the element's Source changes.
			if (Control != null && e.NewElement?.Source is HtmlWebViewSource html)
				Control.LoadDataWithBaseURL(html.BaseUrl, html.Html, "text/html", "UTF-8", null);
			else if (Control != null && e.NewElement?.Source is UrlWebViewSource url)
				Control.LoadUrl(url.Url);
			base.OnElementChanged(e);
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use WebViewRenderer(Context) instead.")]
		public WebViewRenderer()
		{
		}
	}

	/// <summary>Makes the native row of a list cell.</summary>
	public class CellRenderer
	{
		protected virtual AView GetCellCore(Cell item, AView convertView, ViewGroup parent, Context context)
		{
			return convertView ?? new LinearLayout(context);
		}
	}

	public class ViewCellRenderer : CellRenderer
	{
	}

	/// <summary>An effect on an Android view: its container and control.</summary>
	public abstract class PlatformEffect : PlatformEffect<ViewGroup, AView>
	{
	}
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
	public class ViewRenderer<TView, TControl> : Xamarin.Forms.Platform.Android.ViewRenderer<TView, TControl> where TView : View where TControl : AView
	{
		public ViewRenderer(Context context) : base(context)
		{
		}
	}

	public class TabbedPageRenderer : VisualElementRenderer<TabbedPage>
	{
		public TabbedPageRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use TabbedPageRenderer(Context) instead.")]
		public TabbedPageRenderer()
		{
		}

		/// <summary>
		/// Does nothing in this stub, whereas Xamarin.Forms puts the icon image on the tab.
		/// </summary>
		protected virtual void SetTabIcon(TabLayout.Tab tab, FileImageSource icon)
		{
		}
	}

	public class MasterDetailPageRenderer : VisualElementRenderer<MasterDetailPage>
	{
		public MasterDetailPageRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use MasterDetailPageRenderer(Context) instead.")]
		public MasterDetailPageRenderer()
		{
		}
	}

	public class NavigationPageRenderer : VisualElementRenderer<NavigationPage>
	{
		public NavigationPageRenderer(Context context) : base(context)
		{
		}

		[Obsolete("This constructor is obsolete as of version 2.5. Please use NavigationPageRenderer(Context) instead.")]
		public NavigationPageRenderer()
		{
		}
	}
}
