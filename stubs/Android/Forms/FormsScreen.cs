// Stand-in for the page host of Xamarin.Forms.Platform.Android (its Platform and popup manager): the shown pages, the modal stack, open alerts and action sheets, the renderers of the app's own registered views.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
	/// <summary>
	/// What the device's screen holds of Xamarin.Forms. Pages in the shown tree get
	/// IsPlatformEnabled and their Appearing/Disappearing as the Android platform gives them:
	/// the top page appears once the activity's window is up; pushes, pops, modal pushes and pops,
	/// a new Detail of a MasterDetailPage and a tab change make the page that leaves disappear
	/// and the one that comes appear. DisplayAlert and DisplayActionSheet stay open here until
	/// answered (Choose, Back, or SetResult on the arguments). Call from the main loop.
	/// </summary>
	public static class FormsScreen
	{
		static readonly object subscriber = new object();
		static readonly PlatformNavigation navigation = new PlatformNavigation();
		static readonly HashSet<Page> hooked = new HashSet<Page>();
		static readonly Dictionary<Element, Page> leaving = new Dictionary<Element, Page>();
		static readonly List<object> dialogs = new List<object>();
		static readonly FieldInfo hasAppearedField = typeof(Page).GetField("_hasAppeared", BindingFlags.Instance | BindingFlags.NonPublic);
		static Application application;
		static global::Android.Views.ViewGroup platformView;
		static bool windowShown;
		static bool listening;

		/// <summary>Raised after anything shown changes: a page, an alert, a sheet.</summary>
		public static event EventHandler Changed;

		public static Application Application => application;

		public static IReadOnlyList<Page> ModalStack => navigation.ModalStack;

		/// <summary>The page on top: the top modal page, else the application's MainPage.</summary>
		public static Page TopPage => navigation.Top;

		/// <summary>
		/// The page the user sees: from the top page down through a MasterDetailPage's Detail (its
		/// Master while the menu is presented), a NavigationPage's CurrentPage and a TabbedPage's
		/// CurrentPage.
		/// </summary>
		public static Page CurrentPage => Visible(TopPage);

		public static Page Visible(Page page)
		{
			while (true)
			{
				switch (page)
				{
					case FlyoutPage flyout:
						page = flyout.IsPresented ? flyout.Flyout : flyout.Detail;
						break;
					case NavigationPage nav:
						page = nav.CurrentPage;
						break;
					case MultiPage<Page> multi:
						page = multi.CurrentPage;
						break;
					default:
						return page;
				}
				if (page == null)
					return null;
			}
		}

		/// <summary>The alerts and action sheets open, oldest first (AlertArguments or ActionSheetArguments).</summary>
		public static IReadOnlyList<object> OpenDialogs => dialogs.ToList();

		public static AlertArguments OpenAlert => dialogs.LastOrDefault() as AlertArguments;

		public static ActionSheetArguments OpenActionSheet => dialogs.LastOrDefault() as ActionSheetArguments;

		/// <summary>
		/// Taps a button of the topmost alert or action sheet by its text. An alert answers true
		/// for its accept button and false for its cancel button; a sheet answers the text.
		/// </summary>
		public static bool Choose(string button)
		{
			switch (dialogs.LastOrDefault())
			{
				case AlertArguments alert:
					if (alert.Accept != null && alert.Accept == button)
						alert.SetResult(true);
					else if (alert.Cancel == button)
						alert.SetResult(false);
					else
						return false;
					return true;
				case ActionSheetArguments sheet:
					if (button != null && (button == sheet.Cancel || button == sheet.Destruction || (sheet.Buttons?.Contains(button) ?? false)))
					{
						sheet.SetResult(button);
						return true;
					}
					return false;
				default:
					return false;
			}
		}

		/// <summary>
		/// The back key: it closes the topmost alert (false) or sheet (its cancel text), else an
		/// open MasterDetailPage menu, else goes to the top page (a modal page not handling it is
		/// popped). False when nothing took it,
		/// and the activity then goes back itself.
		/// </summary>
		public static bool Back()
		{
			switch (dialogs.LastOrDefault())
			{
				case AlertArguments alert:
					alert.SetResult(false);
					return true;
				case ActionSheetArguments sheet:
					sheet.SetResult(sheet.Cancel);
					return true;
			}
			Page top = navigation.Top;
			if (top == null)
				return false;
			// An open MasterDetailPage menu (a drawer) closes first.
			for (Page page = top; page != null; page = page is FlyoutPage f ? f.Detail : page is NavigationPage n ? n.CurrentPage : (page as MultiPage<Page>)?.CurrentPage)
			{
				if (page is FlyoutPage flyout && flyout.IsPresented && flyout.CanChangeIsPresented)
				{
					flyout.IsPresented = false;
					return true;
				}
			}
			if (top.SendBackButtonPressed())
				return true;
			if (navigation.ModalStack.Count > 0)
			{
				application.NavigationProxy.PopModalAsync();
				return true;
			}
			return false;
		}

		internal static void ListenForDialogs()
		{
			if (listening)
				return;
			listening = true;
			MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, "Xamarin.SendAlert", (page, arguments) => Open(arguments, arguments.Result.Task));
			MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, "Xamarin.ShowActionSheet", (page, arguments) => Open(arguments, arguments.Result.Task));
		}

		static void Open(object arguments, Task answered)
		{
			dialogs.Add(arguments);
			answered.ContinueWith(t =>
			{
				dialogs.Remove(arguments);
				OnChanged();
			}, TaskContinuationOptions.ExecuteSynchronously);
			OnChanged();
		}

		static void OnChanged() => Changed?.Invoke(null, EventArgs.Empty);

		/// <summary>The activity loads the application: its MainPage and modal pages go on screen.</summary>
		internal static void Load(Application app, global::Android.Views.ViewGroup platform)
		{
			platformView = platform;
			if (application != null && application != app)
			{
				Hide(navigation.Top);
				application.PropertyChanging -= OnApplicationPropertyChanging;
				application.PropertyChanged -= OnApplicationPropertyChanged;
				Detach(application.MainPage);
				foreach (Page modal in navigation.ModalStack)
					Detach(modal);
				navigation.Clear();
			}
			application = app;
			Application.SetCurrentApplication(app);
			app.PropertyChanging += OnApplicationPropertyChanging;
			app.PropertyChanged += OnApplicationPropertyChanged;
			Attach(app.MainPage);
			app.NavigationProxy.Inner = navigation;
			if (windowShown)
				Show(navigation.Top);
			OnChanged();
		}

		/// <summary>The activity's window is up (true) or gone (false).</summary>
		internal static void SetWindowShown(bool shown)
		{
			if (windowShown == shown)
				return;
			windowShown = shown;
			if (shown)
				Show(navigation.Top);
			else
				Hide(navigation.Top);
			OnChanged();
		}

		/// <summary>The activity pauses (false) or resumes (true) with its window up: the shown pages disappear or appear again.</summary>
		internal static void SendLifecycle(bool appearing)
		{
			if (!windowShown)
				return;
			if (appearing)
				Show(navigation.Top);
			else
				navigation.Top?.SendDisappearing();
			OnChanged();
		}

		static void OnApplicationPropertyChanging(object sender, PropertyChangingEventArgs e)
		{
			if (e.PropertyName == nameof(Application.MainPage) && application.MainPage != null)
				leaving[application] = application.MainPage;
		}

		static void OnApplicationPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != nameof(Application.MainPage))
				return;
			leaving.Remove(application, out Page old);
			bool onTop = navigation.ModalStack.Count == 0;
			if (onTop)
				Hide(old);
			Detach(old);
			Attach(application.MainPage);
			if (onTop)
				Show(application.MainPage);
			OnChanged();
		}

		static bool HasAppeared(Page page) => page != null && (bool)hasAppearedField.GetValue(page);

		static void Show(Page page)
		{
			if (windowShown && page != null)
			{
				CreateRenderers(page, true);
				page.SendAppearing();
			}
		}

		static readonly ConditionalWeakTable<Element, object> renderers = new ConditionalWeakTable<Element, object>();

		/// <summary>A web view's renderer the app registers (deriving from WebViewRenderer) is made as well: it holds the native page the app shares.</summary>
		static Type WebRendererFor(Type element) =>
			global::Android.Host.AppAssembly?.GetCustomAttributesData()
				.Where(a => a.AttributeType == typeof(ExportRendererAttribute) && (Type)a.ConstructorArguments[0].Value == element)
				.Select(a => (Type)a.ConstructorArguments[1].Value).FirstOrDefault(r => r.BaseType == typeof(WebViewRenderer));

		/// <summary>
		/// A view in the page's tree whose type the app registers a renderer for (ExportRenderer)
		/// that derives from ViewRenderer itself or from the map renderer, not from another Forms
		/// control's renderer, exists only through that renderer: it is made once, with
		/// Forms.Context, and given the element. Its native view is in the activity's window while
		/// its page is shown (shown false: taken out). A view added to a shown page gets it then.
		/// </summary>
		static void CreateRenderers(Element element, bool shown)
		{
			if (element is View view && (RendererFor(view.GetType()) ?? WebRendererFor(view.GetType())) is Type type)
			{
				if (!renderers.TryGetValue(view, out object made) && shown)
				{
					dynamic renderer = Activator.CreateInstance(type, Forms.Context);
					renderers.Add(view, made = renderer);
					renderer.SetElement((dynamic)view);
				}
				if (made is global::Android.Views.View native && platformView != null)
				{
					if (shown && native.Parent == null)
						platformView.AddView(native);
					else if (!shown)
						platformView.RemoveView(native);
				}
			}
			if (element is ListView list && shown)
				ShowRows(list);
			foreach (Element child in element.LogicalChildren.ToList())
				CreateRenderers(child, shown);
		}

		static readonly ConditionalWeakTable<ListView, object> rowsShown = new ConditionalWeakTable<ListView, object>();

		/// <summary>A shown list's rows are bound to row views as the platform's adapter binds them: each row's cell appears (ItemAppearing), again after its items change.</summary>
		static void ShowRows(ListView list)
		{
			if (list.IsGroupingEnabled || rowsShown.TryGetValue(list, out _))
				return;
			rowsShown.Add(list, subscriber);
			((System.Collections.Specialized.INotifyCollectionChanged)list.TemplatedItems).CollectionChanged += (sender, e) => AppearRows(list);
			AppearRows(list);
		}

		static void AppearRows(ListView list)
		{
			ITemplatedItemsList<Cell> rows = list.TemplatedItems;
			for (int i = 0; i < rows.Count; i++)
				list.SendCellAppearing(rows[i]);
		}

		static Type RendererFor(Type element)
		{
			Type renderer = global::Android.Host.AppAssembly?.GetCustomAttributesData()
				.Where(a => a.AttributeType == typeof(ExportRendererAttribute) && (Type)a.ConstructorArguments[0].Value == element)
				.Select(a => (Type)a.ConstructorArguments[1].Value).FirstOrDefault();
			Type direct = renderer?.BaseType;
			return direct != null && (direct == typeof(Maps.Android.MapRenderer) || direct.IsGenericType
				&& (direct.GetGenericTypeDefinition() == typeof(ViewRenderer<,>) || direct.GetGenericTypeDefinition() == typeof(AppCompat.ViewRenderer<,>))) ? renderer : null;
		}

		/// <summary>The renderer made for the view, or null.</summary>
		public static object RendererOf(Element view) => view != null && renderers.TryGetValue(view, out object made) ? made : null;

		static void OnDescendantAdded(object sender, ElementEventArgs e)
		{
			Element parent = e.Element.Parent;
			while (parent != null && !(parent is Page))
				parent = parent.Parent;
			if (parent == sender && HasAppeared((Page)sender))
				CreateRenderers(e.Element, true);
		}

		static void Hide(Page page)
		{
			page?.SendDisappearing();
			if (page != null)
				CreateRenderers(page, false);
		}

		static IEnumerable<Page> ChildPages(Page page) => page.LogicalChildren.OfType<Page>();

		/// <summary>A page joins the screen: it and the pages it holds get a platform and are followed.</summary>
		internal static void Attach(Page page)
		{
			if (page == null)
				return;
			page.IsPlatformEnabled = true;
			if (hooked.Add(page))
			{
				page.ChildAdded += OnChildAdded;
				page.DescendantAdded += OnDescendantAdded;
				page.ChildRemoved += OnChildRemoved;
				page.PropertyChanging += OnPagePropertyChanging;
				page.PropertyChanged += OnPagePropertyChanged;
				if (page is FlyoutPage)
				{
					page.Appearing += OnFlyoutAppearing;
					page.Disappearing += OnFlyoutDisappearing;
				}
			}
			foreach (Page child in ChildPages(page).ToList())
				Attach(child);
		}

		/// <summary>A page leaves the screen: it and the pages it holds lose their platform.</summary>
		internal static void Detach(Page page)
		{
			if (page == null)
				return;
			foreach (Page child in ChildPages(page).ToList())
				Detach(child);
			if (hooked.Remove(page))
			{
				page.ChildAdded -= OnChildAdded;
				page.DescendantAdded -= OnDescendantAdded;
				page.ChildRemoved -= OnChildRemoved;
				page.PropertyChanging -= OnPagePropertyChanging;
				page.PropertyChanged -= OnPagePropertyChanged;
				page.Appearing -= OnFlyoutAppearing;
				page.Disappearing -= OnFlyoutDisappearing;
			}
			page.IsPlatformEnabled = false;
		}

		static void OnChildAdded(object sender, ElementEventArgs e)
		{
			if (e.Element is Page page)
			{
				Attach(page);
				OnChanged();
			}
		}

		static void OnChildRemoved(object sender, ElementEventArgs e)
		{
			if (e.Element is Page page)
			{
				Hide(page);
				Detach(page);
				OnChanged();
			}
		}

		// The page a container shows: a NavigationPage's or TabbedPage's CurrentPage, a MasterDetailPage's Detail.
		static bool IsShownPageProperty(object container, string propertyName) =>
			(propertyName == nameof(NavigationPage.CurrentPage) && (container is NavigationPage || container is MultiPage<Page>))
			|| (propertyName == nameof(FlyoutPage.Detail) && container is FlyoutPage);

		static Page ShownPageOf(object container)
		{
			switch (container)
			{
				case NavigationPage nav: return nav.CurrentPage;
				case MultiPage<Page> multi: return multi.CurrentPage;
				case FlyoutPage flyout: return flyout.Detail;
				default: return null;
			}
		}

		static void OnPagePropertyChanging(object sender, PropertyChangingEventArgs e)
		{
			if (IsShownPageProperty(sender, e.PropertyName) && ShownPageOf(sender) is Page old)
				leaving[(Element)sender] = old;
		}

		static void OnPagePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(FlyoutPage.IsPresented) || e.PropertyName == nameof(Page.Title))
			{
				OnChanged();
				return;
			}
			if (!IsShownPageProperty(sender, e.PropertyName))
				return;
			var container = (Page)sender;
			leaving.Remove(container, out Page old);
			Page now = ShownPageOf(container);
			if (old == now)
				return;
			if (now != null)
				Attach(now);
			if (HasAppeared(container))
			{
				Hide(old);
				// A new Detail appears when its renderer is attached to the window, after the change has run.
				if (container is FlyoutPage)
					new global::Android.OS.Handler(global::Android.OS.Looper.MainLooper).Post(() => { if (ShownPageOf(container) == now && HasAppeared(container)) { Show(now); OnChanged(); } });
				else
					Show(now);
			}
			OnChanged();
		}

		// A MasterDetailPage holds its pages outside Forms' own appearing chain: both show with it,
		// whatever its own Appearing handlers did; a modal one of them pushed then covers them again.
		static void OnFlyoutAppearing(object sender, EventArgs e)
		{
			var flyout = (FlyoutPage)sender;
			flyout.Flyout?.SendAppearing();
			flyout.Detail?.SendAppearing();
			if (!HasAppeared(flyout))
				OnFlyoutDisappearing(flyout, e);
		}

		static void OnFlyoutDisappearing(object sender, EventArgs e)
		{
			var flyout = (FlyoutPage)sender;
			flyout.Detail?.SendDisappearing();
			flyout.Flyout?.SendDisappearing();
		}

		/// <summary>
		/// The application's navigation on the device: it keeps the modal stack. Pushes outside a
		/// NavigationPage are refused, as on Android.
		/// </summary>
		class PlatformNavigation : INavigation
		{
			readonly List<Page> modals = new List<Page>();

			public IReadOnlyList<Page> ModalStack => modals.ToList();

			public IReadOnlyList<Page> NavigationStack => new List<Page>();

			public Page Top => modals.Count > 0 ? modals[modals.Count - 1] : application?.MainPage;

			public void Clear() => modals.Clear();

			public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);

			public Task PushModalAsync(Page modal, bool animated)
			{
				Page previous = Top;
				modals.Add(modal);
				Attach(modal);
				Hide(previous);
				Show(modal);
				OnChanged();
				return Task.CompletedTask;
			}

			public Task<Page> PopModalAsync() => PopModalAsync(true);

			public Task<Page> PopModalAsync(bool animated)
			{
				if (modals.Count == 0)
					return Task.FromResult<Page>(null);
				Page modal = modals[modals.Count - 1];
				modals.RemoveAt(modals.Count - 1);
				Hide(modal);
				Detach(modal);
				Show(Top);
				OnChanged();
				return Task.FromResult(modal);
			}

			static InvalidOperationException NotSupported(string what) =>
				new InvalidOperationException($"{what} is not supported globally on Android, please use a NavigationPage.");

			public Task PushAsync(Page page) => throw NotSupported("PushAsync");

			public Task PushAsync(Page page, bool animated) => throw NotSupported("PushAsync");

			public Task<Page> PopAsync() => throw NotSupported("PopAsync");

			public Task<Page> PopAsync(bool animated) => throw NotSupported("PopAsync");

			public Task PopToRootAsync() => throw NotSupported("PopToRootAsync");

			public Task PopToRootAsync(bool animated) => throw NotSupported("PopToRootAsync");

			public void InsertPageBefore(Page page, Page before) => throw NotSupported("InsertPageBefore");

			public void RemovePage(Page page) => throw NotSupported("RemovePage");
		}
	}
}
