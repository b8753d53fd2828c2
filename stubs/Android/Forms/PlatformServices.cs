// Stand-in for the platform services of Xamarin.Forms.Platform.Android: main-loop dispatch and timers, sizes, device info, system styles.
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
	/// <summary>
	/// Runs Xamarin.Forms' calls for the platform on the device's main loop: BeginInvokeOnMainThread
	/// posts to it, StartTimer repeats on it while the callback answers true, a Ticker drives
	/// animations on it.
	/// </summary>
	class AndroidPlatformServices : IPlatformServices
	{
		static readonly HttpClient http = new HttpClient();
		readonly Context context;

		public AndroidPlatformServices(Context context)
		{
			this.context = context;
		}

		static Handler MainHandler => new Handler(Looper.MainLooper);

		public bool IsInvokeRequired => Looper.MyLooper() != Looper.MainLooper;

		/// <summary>
		/// Always Light in this stub, whereas Xamarin.Forms reads the device's night-mode setting
		/// and can answer Dark.
		/// </summary>
		public OSAppTheme RequestedTheme => OSAppTheme.Light;

		public string RuntimePlatform => Device.Android;

		public void BeginInvokeOnMainThread(Action action)
		{
			MainHandler.Post(action);
		}

		public Ticker CreateTicker() => new MainLoopTicker();

		public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

		public string GetHash(string input) => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(input)));

		public string GetMD5Hash(string input) => Hex(MD5.HashData(Encoding.UTF8.GetBytes(input)));

		static string Hex(byte[] bytes)
		{
			var text = new StringBuilder(bytes.Length * 2);
			foreach (byte b in bytes)
				text.Append(b.ToString("x2"));
			return text.ToString();
		}

		// Text sizes in scaled pixels, as Android's text appearances and the Material type scale give them.
		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
		{
			switch (size)
			{
				case NamedSize.Micro: return 10;
				case NamedSize.Small: return 14;
				case NamedSize.Medium: return 18;
				case NamedSize.Large: return 22;
				case NamedSize.Body: return 16;
				case NamedSize.Caption: return 12;
				case NamedSize.Header: return 96;
				case NamedSize.Subtitle: return 16;
				case NamedSize.Title: return 24;
				default:
					if (typeof(Entry).IsAssignableFrom(targetElementType) || typeof(Editor).IsAssignableFrom(targetElementType) || typeof(SearchBar).IsAssignableFrom(targetElementType))
						return 18;
					return 14;
			}
		}

		public Color GetNamedColor(string name) => Color.Default;

		public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
		{
			HttpResponseMessage response = await http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
				return null;
			return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
		}

		public IIsolatedStorageFile GetUserStoreForApplication() =>
			new FolderStorage(Path.Combine(context.FilesDir.AbsolutePath, ".forms"));

		// Opens the address as Android does: a view intent that the device resolves.
		public void OpenUriAction(Uri uri)
		{
			var intent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(uri.AbsoluteUri));
			intent.SetFlags(ActivityFlags.NewTask);
			context.StartActivity(intent);
		}

		public void StartTimer(TimeSpan interval, Func<bool> callback)
		{
			long delay = (long)interval.TotalMilliseconds;
			MainHandler.PostDelayed(() =>
			{
				if (callback())
					StartTimer(interval, callback);
			}, delay);
		}

		public void QuitApplication()
		{
			(Forms.Context as global::Android.App.Activity)?.Finish();
		}

		// No view is drawn, so a view's own size is what its text would take in its font size.
		public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
		{
			// This stub estimates the size, whereas Xamarin.Forms measures the view's native
			// renderer. Width is characters × font size × 0.55 and height is font size × 1.3, and
			// text wider than a finite, positive width limit wraps onto more lines. A 20-character
			// label at 14 gives width 154 and height 18.2. With a width limit of 100 that becomes
			// ceil(1.54) = 2 lines, so width 100 and height 36.4. Views other than the four cases
			// count as having no text and get width 0 and height 18.2.
			string text = null;
			double fontSize = 14;
			switch (view)
			{
				case Label label: text = label.Text; fontSize = label.FontSize; break;
				case Button button: text = button.Text; fontSize = button.FontSize; break;
				case Entry entry: text = string.IsNullOrEmpty(entry.Text) ? entry.Placeholder : entry.Text; fontSize = entry.FontSize; break;
				case Editor editor: text = editor.Text; fontSize = editor.FontSize; break;
			}
			double width = (text?.Length ?? 0) * fontSize * 0.55;
			double height = fontSize * 1.3;
			if (!double.IsInfinity(widthConstraint) && width > widthConstraint && widthConstraint > 0)
			{
				double lines = Math.Ceiling(width / widthConstraint);
				width = widthConstraint;
				height *= lines;
			}
			return new SizeRequest(new Size(width, height));
		}

		/// <summary>Animation ticks every 16 ms on the main loop while an animation runs.</summary>
		class MainLoopTicker : Ticker
		{
			bool enabled;

			protected override void EnableTimer()
			{
				if (enabled)
					return;
				enabled = true;
				Tick();
			}

			protected override void DisableTimer()
			{
				enabled = false;
			}

			void Tick()
			{
				MainHandler.PostDelayed(() =>
				{
					if (!enabled)
						return;
					SendSignals();
					Tick();
				}, 16);
			}
		}
	}

	/// <summary>The application's own store: files under a folder of the app's data.</summary>
	class FolderStorage : IIsolatedStorageFile
	{
		readonly string root;

		public FolderStorage(string root)
		{
			this.root = root;
			Directory.CreateDirectory(root);
		}

		string Full(string path) => Path.Combine(root, path.TrimStart('/'));

		public Task CreateDirectoryAsync(string path)
		{
			Directory.CreateDirectory(Full(path));
			return Task.CompletedTask;
		}

		public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

		public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

		public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) =>
			Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) =>
			Task.FromResult<Stream>(File.Open(Full(path), mode, access));

		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
			Task.FromResult<Stream>(File.Open(Full(path), mode, access, share));
	}

	/// <summary>The phone's screen as its display metrics give it.</summary>
	class AndroidDeviceInfo : DeviceInfo
	{
		readonly double density;
		readonly Size pixels;

		public AndroidDeviceInfo(Context context)
		{
			var metrics = context.Resources.DisplayMetrics;
			density = metrics.Density;
			pixels = new Size(metrics.WidthPixels, metrics.HeightPixels);
			// Orientation and pixel size are fixed when this object is made, whereas in
			// Xamarin.Forms they follow the device as it rotates.
			CurrentOrientation = DeviceOrientation.Portrait;
		}

		public override Size PixelScreenSize => pixels;

		public override Size ScaledScreenSize => new Size(pixels.Width / density, pixels.Height / density);

		public override double ScalingFactor => density;
	}

	/// <summary>The device styles (title, subtitle, body, list items, caption) that Forms looks up by key.</summary>
	class SystemResourcesProvider : ISystemResourcesProvider
	{
		public IResourceDictionary GetSystemResources()
		{
			var resources = new ResourceDictionary();
			resources[Device.Styles.TitleStyleKey] = TextStyle(NamedSize.Large, FontAttributes.Bold);
			resources[Device.Styles.SubtitleStyleKey] = TextStyle(NamedSize.Medium, FontAttributes.None);
			resources[Device.Styles.BodyStyleKey] = TextStyle(NamedSize.Default, FontAttributes.None);
			resources[Device.Styles.CaptionStyleKey] = TextStyle(NamedSize.Small, FontAttributes.None);
			resources[Device.Styles.ListItemTextStyleKey] = TextStyle(NamedSize.Medium, FontAttributes.None);
			resources[Device.Styles.ListItemDetailTextStyleKey] = TextStyle(NamedSize.Small, FontAttributes.None);
			return resources;
		}

		static Style TextStyle(NamedSize size, FontAttributes attributes)
		{
			var style = new Style(typeof(Label));
			style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(size, typeof(Label)) });
			style.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = attributes });
			return style;
		}
	}
}
