// Stands in for the phone around the app and the user's hands: it launches the app's launcher activity as Android's home screen does, runs the main loop, and carries out typed commands on it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Android;
using Android.App;
using Android.OS;
using Xamarin.Forms.Platform.Android;

namespace Device
{
	/// <summary>
	/// The device's screen and the user at it. Launch writes the settings a tester sets on the
	/// app's debug page, launches the [Activity(MainLauncher = true)] activity of the installed
	/// app and runs the main loop on its own thread. Read gives what the screen shows; Run carries
	/// out one typed command. Both run on the main loop, called from any other thread.
	/// </summary>
	public sealed partial class Screen
	{
		public const string Help =
@"commands (one a line):
  tap <text>                      a button, list row, toolbar item, tab, tappable label (or the label of a switch
                                  or checkbox), toast or notification, by its text
  tap row: <text>                 a list row only, where a group header shows the same text
  hold <row> = <action>           a long press on a list row, then one of its context actions
  press <row> = <label>           a button inside a list row (the row's own action button)
  type <placeholder or label> = <text>   into an entry or editor
  enter <placeholder or label>    the keyboard's action key (Done, Send...) in that entry or editor
  check <n>                       the n-th switch or checkbox on the screen (1 is the first), e.g. in a grid
  pick <shown value, kind or label> = <value>   a date (as shown), time (h:mm), picker item or slider value
  toggle <label>                  the switch or checkbox of the label's row
  choose <button>                 a button of the open alert, action sheet or dialog
  back                            the back key
  home                            the home key: the app goes to the background
  recents                         the app brought back from the recent apps to the foreground
  push key=value ...              a push message to the app (values with spaces in ""quotes"")
  location <lat> <lng> [mock] [old <minutes>]   the GPS position (mock: from a mock location provider; old: a fix taken minutes ago)
  pan <lat> <lng>                 drag the map on screen until its centre is there
  photo <file>                    the picture the camera takes next (at once if the camera waits in front)
  open <uri>                      a link tapped in another app: the app's activity whose intent filter takes it
  event <title>                   the calendar app opens its event of that title in the app that wrote it
  start <activity class>          the app's activity of that class (as adb am start does)
  service <service class>         the app's service of that class started (as adb am startservice or its alarm does)
  action <notification> = <button> [= <reply>]   a button of a notification, with the reply typed into it
  alarms <minutes>                the clock moves on: the alarms due within that many minutes go off
  network wifi|cellular|none      the network the device is on from now (Wi-Fi at start)
  gallery <file>                  a picture or video the gallery offers to be picked
  video <file>                    the video the camera records next
  notifications on|off            the app's notifications switch in the device settings
  die                             Android kills the app's process while another app (the camera...) is in front, or
                                  after the user left the app for the home screen; the task is kept: launch the app
                                  again on the same data folder to go on
  wait <text>                     wait until the screen shows the text (30 s at most)
  show                            print the screen again
  quit                            close the app (pause, stop, destroy) and end";

		readonly Looper loop = Looper.MainLooper;
		readonly List<string> crashes = new List<string>();
		Handler handler;
		Thread thread;
		string shown = "";
		volatile bool quit;

		/// <summary>Raised on the main loop with the screen's text each time what it shows changes.</summary>
		public event Action<string> Changed;

		/// <summary>Raised for each thing the device did outside the app's screen (activities, services, alarms, toasts, notifications) and each crash.</summary>
		public event Action<string> Event;

		/// <summary>The exceptions that escaped the app on the main loop (on a phone each would have ended the app).</summary>
		public IReadOnlyList<string> Crashes
		{
			get
			{
				lock (crashes)
					return crashes.ToList();
			}
		}

		/// <summary>
		/// What a tester sets before the app starts: the device's data folder (null keeps
		/// PCLStorage's default: $TALRAREL_DATA, else ~/.talraRel), and on the debug page the
		/// custom API target, Google's base URL, the web app's root (API.WEB_APP_ROOT_URL) and S3's
		/// endpoint for the AWS SDK, all on the server at the given address.
		/// </summary>
		public static void Configure(string dataFolder, string server)
		{
			if (!string.IsNullOrEmpty(dataFolder))
				PCLStorage.FileSystem.AppDataFolder = Path.GetFullPath(dataFolder);
			string root = server.TrimEnd('/');
			talraRel.Helpers.Settings.APITarget = "Custom";
			talraRel.Helpers.Settings.APICustomTarget = root + "/api/";
			talraRel.Helpers.Settings.GoogleApiBaseUrl = root + "/maps/api/";
			talraRel.API.WEB_APP_ROOT_URL = root;
			System.Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", root);
		}

		/// <summary>Configures the device, then launches the app on it.</summary>
		public static Screen Launch(string dataFolder, string server)
		{
			Configure(dataFolder, server);
			var screen = new Screen();
			screen.Start();
			return screen;
		}

		/// <summary>Launches the app on the configured device and runs its main loop.</summary>
		public void Start()
		{
			// The app installed on the device (named in Device.csproj), loaded beside this program.
			string app = typeof(Screen).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "App").Value;
			Host.AppAssembly = AssemblyLoadContext.GetLoadContext(typeof(Screen).Assembly).LoadFromAssemblyName(new AssemblyName(app));
			Host.Event += line => Event?.Invoke(line);
			loop.UnhandledException += e =>
			{
				lock (crashes)
					crashes.Add(e.ToString());
				Event?.Invoke("crash: " + e);
			};
			thread = loop.StartThread();
			handler = new Handler(loop);
			loop.Invoke(() => Host.Launch());
			Watch();
		}

		// Every 200 ms the main loop reads the screen; a change is reported.
		void Watch() => handler.PostDelayed(() =>
		{
			if (quit)
				return;
			string text = Render();
			if (text != shown)
			{
				shown = text;
				Changed?.Invoke(text);
			}
			Watch();
		}, 200);

		/// <summary>What the screen shows now.</summary>
		public string Read()
		{
			string text = null;
			loop.Invoke(() => text = Render());
			return text;
		}

		/// <summary>Waits until the screen's text satisfies shown; past the timeout it throws with what the screen shows.</summary>
		public string WaitFor(Func<string, bool> shown, TimeSpan timeout)
		{
			DateTime end = DateTime.UtcNow + timeout;
			while (true)
			{
				string text = Read();
				if (shown(text))
					return text;
				if (DateTime.UtcNow > end)
					throw new TimeoutException($"Not shown within {timeout.TotalSeconds} s. The screen shows:\n{text}" + string.Concat(Crashes.Select(c => "\ncrash: " + c)));
				Thread.Sleep(50);
			}
		}

		/// <summary>Waits until the screen shows the text (any case).</summary>
		public string WaitFor(string text, double seconds = 30) =>
			WaitFor(s => s.Contains(text, StringComparison.OrdinalIgnoreCase), TimeSpan.FromSeconds(seconds));

		/// <summary>Carries out one typed command; the answer is empty when it was done, else what went wrong.</summary>
		public string Run(string command)
		{
			command = command?.Trim();
			if (string.IsNullOrEmpty(command))
				return "";
			int space = command.IndexOf(' ');
			string verb = (space < 0 ? command : command.Substring(0, space)).ToLowerInvariant();
			string rest = space < 0 ? "" : command.Substring(space + 1).Trim();
			switch (verb)
			{
				case "help":
					return Help;
				case "quit":
					Quit();
					return "";
				case "show":
					return Read();
				case "die":
					if (quit)
						return "the app is closed";
					string refused = null;
					loop.Invoke(() => refused = Host.Die());
					if (refused != "")
						return refused;
					quit = true;
					loop.Quit();
					thread.Join(TimeSpan.FromSeconds(5));
					return "";
				case "wait":
					try
					{
						WaitFor(rest);
						return "";
					}
					catch (TimeoutException)
					{
						return "not shown within 30 s: " + rest;
					}
			}
			if (quit)
				return "the app is closed";
			string answer = null;
			loop.Invoke(() => answer = Do(verb, rest));
			return answer;
		}

		string Do(string verb, string rest)
		{
			switch (verb)
			{
				case "tap":
					return Tap(rest);
				case "hold":
					return Hold(rest);
				case "press":
					return Press(rest);
				case "type":
					return TypeText(rest);
				case "check":
					return Check(rest);
				case "enter":
					return Enter(rest);
				case "pick":
					return PickValue(rest);
				case "toggle":
					return Toggle(rest);
				case "choose":
					return Choose(rest);
				case "back":
					Host.Back();
					return "";
				case "home":
					Host.Home();
					return "";
				case "recents":
					Host.Recents();
					return "";
				case "push":
					var data = Pairs(rest);
					if (data == null)
						return "push key=value ...";
					Firebase.Messaging.FirebaseMessagingService.Deliver(Android.App.Application.Context, data);
					return "";
				case "location":
					string[] parts = rest.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
					// "old <minutes>" at the end: a fix taken that many minutes ago.
					double age = 0;
					if (parts.Length >= 4 && parts[parts.Length - 2] == "old" && double.TryParse(parts[parts.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out age))
						parts = parts.Take(parts.Length - 2).ToArray();
					// "mock" after the position: the fix comes from a mock location provider.
					bool mock = parts.Length == 3 && parts[2] == "mock";
					if (mock)
						parts = parts.Take(2).ToArray();
					if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
						|| !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lng))
						return "location <lat> <lng>";
					Host.Location = new Android.Locations.Location("gps")
					{
						Latitude = lat,
						Longitude = lng,
						Accuracy = 5,
						Time = DateTimeOffset.UtcNow.AddMinutes(-age).ToUnixTimeMilliseconds(),
						IsFromMockProvider = mock,
					};
					return "";
				case "pan":
					return Pan(rest);
				case "photo":
					if (!File.Exists(rest))
						return "no file " + rest;
					Host.CameraPicture = Path.GetFullPath(rest);
					return "";
				case "open":
					return Open(rest);
				case "event":
					return CalendarEvent(rest);
				case "start":
					Type activity = Host.AppAssembly.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && (t.Name == rest || t.FullName == rest));
					if (activity == null)
						return "no activity " + rest;
					Application.Context.StartActivity(new Android.Content.Intent(Application.Context, activity).AddFlags(Android.Content.ActivityFlags.NewTask));
					return "";
				case "service":
					Type service = Host.AppAssembly.GetTypes().FirstOrDefault(t => typeof(Service).IsAssignableFrom(t) && (t.Name == rest || t.FullName == rest));
					if (service == null)
						return "no service " + rest;
					Application.Context.StartService(new Android.Content.Intent(Application.Context, service));
					return "";
				case "action":
					return NotificationAction(rest);
				case "alarms":
					if (!double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out double minutes))
						return "alarms <minutes>";
					AlarmManager.FireDue(DateTimeOffset.UtcNow.AddMinutes(minutes).ToUnixTimeMilliseconds());
					return "";
				case "network":
					var networks = new Dictionary<string, Android.Net.ConnectivityType?> { ["wifi"] = Android.Net.ConnectivityType.Wifi, ["cellular"] = Android.Net.ConnectivityType.Mobile, ["none"] = null };
					if (!networks.TryGetValue(rest, out var network))
						return "network wifi|cellular|none";
					Host.Network = network;
					return "";
				case "video":
					if (!File.Exists(rest))
						return "no file " + rest;
					Host.CameraVideo = Path.GetFullPath(rest);
					return "";
				case "gallery":
					if (!File.Exists(rest))
						return "no file " + rest;
					lock (Host.PickedFiles)
						Host.PickedFiles.Add(Path.GetFullPath(rest));
					return "";
				case "notifications":
					if (rest != "on" && rest != "off")
						return "notifications on|off";
					Host.NotificationsEnabled = rest == "on";
					return "";
				default:
					return "unknown command " + verb + " (help lists them)";
			}
		}

		string Pan(string rest)
		{
			string[] parts = rest.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
				|| !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lng))
				return "pan <lat> <lng>";
			Render();
			Item map = items.LastOrDefault(i => i.Pan != null);
			if (map == null)
				return "no map on the screen";
			map.Pan(lat, lng);
			return "";
		}

		// A view intent for the uri, sent to the app's activity whose [IntentFilter] takes its scheme, host and path.
		static string Open(string uri)
		{
			if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed))
				return "open <uri>";
			Type target = Host.AppAssembly.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttributes<IntentFilterAttribute>().Any(f =>
				f.Actions.Contains(Android.Content.Intent.ActionView)
				&& (f.DataSchemes ?? new[] { f.DataScheme }).Contains(parsed.Scheme, StringComparer.OrdinalIgnoreCase)
				&& (f.DataHosts == null && string.IsNullOrEmpty(f.DataHost) || (f.DataHosts ?? new[] { f.DataHost }).Contains(parsed.Host, StringComparer.OrdinalIgnoreCase))
				&& (f.DataPath == null || parsed.AbsolutePath == f.DataPath)));
			var intent = new Android.Content.Intent(Android.Content.Intent.ActionView, Android.Net.Uri.Parse(uri)).AddFlags(Android.Content.ActivityFlags.NewTask);
			if (target != null)
				intent.SetClass(Application.Context, target);
			Application.Context.StartActivity(intent);
			return "";
		}

		// The calendar app's "open in app" on an event of the app's (found by its title): the event's uri, sent to the app's activity that handles custom events.
		static string CalendarEvent(string title)
		{
			var events = Application.Context.ContentResolver.Query(Android.Provider.CalendarContract.Events.ContentUri, new[] { "_id", "customAppUri" },
				"title LIKE ? AND customAppPackage = ? AND deleted = 0", new[] { "%" + title + "%", Application.Context.PackageName }, null);
			if (events == null || !events.MoveToFirst())
				return "no calendar event \"" + title + "\" of the app";
			Type target = Host.AppAssembly.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t)
				&& t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(Android.Provider.CalendarContract.ActionHandleCustomEvent)));
			if (target == null)
				return "no activity handles calendar events";
			var intent = new Android.Content.Intent(Android.Provider.CalendarContract.ActionHandleCustomEvent)
				.SetDataAndType(Android.Content.ContentUris.WithAppendedId(Android.Provider.CalendarContract.Events.ContentUri, events.GetLong(0)), "vnd.android.cursor.item/event")
				.AddFlags(Android.Content.ActivityFlags.NewTask);
			intent.PutExtra("customAppUri", events.GetString(1));
			intent.SetClass(Application.Context, target);
			Application.Context.StartActivity(intent);
			return "";
		}

		// notification text = action title [= reply text]
		static string NotificationAction(string rest)
		{
			string[] parts = rest.Split('=', 3);
			if (parts.Length < 2)
				return "action <notification> = <button> [= <reply>]";
			string text = parts[0].Trim(), button = parts[1].Trim();
			foreach (var pair in NotificationManager.Active)
			{
				if (!(pair.Value.Title + " " + pair.Value.Text).Contains(text, StringComparison.OrdinalIgnoreCase))
					continue;
				int at = pair.Value.Actions.ToList().FindIndex(a => string.Equals(a.Title, button, StringComparison.OrdinalIgnoreCase));
				if (at < 0)
					return "the notification has no button \"" + button + "\"";
				NotificationManager.TapAction(pair.Key, at, parts.Length > 2 ? parts[2].Trim() : null);
				return "";
			}
			return "no notification \"" + text + "\"";
		}

		static bool Matches(Item item, string text, int how) =>
			how == 0 ? string.Equals(item.Text.Trim(), text, StringComparison.OrdinalIgnoreCase)
			: how == 1 ? item.Text.Trim().StartsWith(text, StringComparison.OrdinalIgnoreCase)
			: item.Text.Contains(text, StringComparison.OrdinalIgnoreCase);

		// The first item whose text is the text, else starts with it, else holds it.
		static Item Find(IList<Item> candidates, string text)
		{
			for (int how = 0; how < 3; how++)
			{
				Item item = candidates.FirstOrDefault(i => Matches(i, text, how));
				if (item != null)
					return item;
			}
			return null;
		}

		string Tap(string text)
		{
			if (text.Length == 0)
				return "tap <text>";
			Render();
			if (items.Any(i => i.Dialog))
				return "a dialog is open: choose one of its buttons, or back";
			// A label beside a switch or checkbox toggles it.
			for (int i = 0; i < items.Count; i++)
				if (items[i].Kind == "label" && items[i].Tap == null)
					items[i].Tap = new[] { i + 1, i - 1 }.Where(j => j >= 0 && j < items.Count && items[j].Kind == "switch").Select(j => items[j].Tap).FirstOrDefault();
			// "row: <text>" taps a list row only, where a group header shows the same text.
			bool rowOnly = text.StartsWith("row: ");
			if (rowOnly)
				text = text.Substring(5);
			Item target = Find(items.Where(i => (i.Tap != null || i.Kind == "button" || i.Kind == "toolbar") && (!rowOnly || i.Kind == "row")).OrderBy(i => i.Tap == null).ToList(), text);
			if (target == null)
				return Find(items, text) != null ? "\"" + text + "\" is shown but does not answer a tap" : "nothing shown as \"" + text + "\"";
			if (target.Tap == null)
				return "\"" + text + "\" is disabled";
			target.Tap();
			return "";
		}

		string Check(string rest)
		{
			if (!int.TryParse(rest, out int n) || n < 1)
				return "check <n>";
			Render();
			if (items.Any(i => i.Dialog))
				return "a dialog is open: choose one of its buttons, or back";
			var boxes = items.Where(i => i.Kind == "switch").ToList();
			if (n > boxes.Count)
				return "the screen shows " + boxes.Count + " switches and checkboxes";
			if (boxes[n - 1].Tap == null)
				return "switch or checkbox " + n + " is disabled";
			boxes[n - 1].Tap();
			return "";
		}

		string Enter(string field)
		{
			Render();
			if (items.Any(i => i.Dialog))
				return "a dialog is open: choose one of its buttons, or back";
			Item input = Find(items.Where(i => i.Enter != null).ToList(), field);
			if (input == null)
				return "no field \"" + field + "\"";
			input.Enter();
			return "";
		}

		/// <summary>
		/// The keyboard's action key in the field. A field whose type the app registers a renderer
		/// for (ExportRenderer(element type, renderer type)) gets the key through that renderer, on
		/// its native text field, with the action the renderer set on it; else an entry completes.
		/// </summary>
		static void PressAction(Xamarin.Forms.InputView input)
		{
			Type renderer = null;
			for (Type t = input.GetType(); renderer == null && t != null; t = t.BaseType)
				renderer = Host.AppAssembly.GetCustomAttributesData()
					.Where(a => a.AttributeType == typeof(Xamarin.Forms.ExportRendererAttribute) && (Type)a.ConstructorArguments[0].Value == t)
					.Select(a => (Type)a.ConstructorArguments[1].Value).FirstOrDefault();
			if (renderer == null)
			{
				if (input is Xamarin.Forms.Entry entry)
					entry.SendCompleted();
				return;
			}
			dynamic view = Activator.CreateInstance(renderer, Xamarin.Forms.Forms.Context);
			view.SetElement((dynamic)input);
			global::Android.Widget.TextView field = view.Control;
			field?.OnEditorAction(field.ImeActionId != 0 ? field.ImeActionId : field.ImeOptions != 0 ? field.ImeOptions : global::Android.Views.InputMethods.ImeAction.Done);
		}

		// A long press on a list row, then one of the context actions its cell offers.
		string Hold(string rest)
		{
			int eq = rest.IndexOf('=');
			if (eq < 0)
				return "hold <row> = <context action>";
			string row = rest.Substring(0, eq).Trim(), action = rest.Substring(eq + 1).Trim();
			Render();
			if (items.Any(i => i.Dialog))
				return "a dialog is open: choose one of its buttons, or back";
			Item target = Find(items.Where(i => i.Cell != null).ToList(), row);
			if (target == null)
				return "no row \"" + row + "\"";
			Xamarin.Forms.MenuItem item = target.Cell.ContextActions.FirstOrDefault(m => string.Equals(m.Text, action, StringComparison.OrdinalIgnoreCase));
			if (item == null)
				return "the row \"" + row + "\" has no action \"" + action + "\"";
			((Xamarin.Forms.IMenuItemController)item).Activate();
			return "";
		}

		// A button of a list row (a label whose tap belongs to a view inside the row, as the row's
		// action button), not the row itself.
		string Press(string rest)
		{
			int eq = rest.IndexOf('=');
			if (eq < 0)
				return "press <row> = <label>";
			string row = rest.Substring(0, eq).Trim(), label = rest.Substring(eq + 1).Trim();
			Render();
			if (items.Any(i => i.Dialog))
				return "a dialog is open: choose one of its buttons, or back";
			Item target = Find(items.Where(i => i.Inner != null).ToList(), row);
			if (target == null)
				return "no row \"" + row + "\"";
			Item button = Find(target.Inner.Where(i => i.Tap != null && i.Tap != target.Tap).ToList(), label);
			if (button == null)
				return "the row \"" + row + "\" has no button \"" + label + "\"";
			button.Tap();
			return "";
		}

		// The switch or checkbox of the label's row: of those up to three lines before or after
		// the label, the one that shares the nearest container with it (the one after on a tie).
		string Toggle(string text)
		{
			Render();
			if (items.Any(i => i.Dialog))
				return "a dialog is open: choose one of its buttons, or back";
			Item label = Find(items.Where(i => i.Kind == "label").ToList(), text);
			if (label == null)
				return "no label \"" + text + "\"";
			int at = items.IndexOf(label);
			Item toggle = items.Where((i, n) => i.Kind == "switch" && i.View != null && Math.Abs(n - at) <= 3)
				.OrderBy(i => Apart(label.View, i.View)).ThenBy(i => items.IndexOf(i) < at ? 1 : 0).FirstOrDefault();
			if (toggle == null || toggle.Tap == null)
				return "no switch beside \"" + text + "\"";
			toggle.Tap();
			return "";
		}

		// How far up from b the nearest container that also holds a is.
		static int Apart(Xamarin.Forms.Element a, Xamarin.Forms.Element b)
		{
			var around = new HashSet<Xamarin.Forms.Element>();
			for (Xamarin.Forms.Element e = a; e != null; e = e.Parent)
				around.Add(e);
			int steps = 0;
			for (Xamarin.Forms.Element e = b; e != null; e = e.Parent, steps++)
				if (around.Contains(e))
					return steps;
			return int.MaxValue;
		}

		string TypeText(string rest)
		{
			int eq = rest.IndexOf('=');
			if (eq < 0)
				return "type <placeholder or label> = <text>";
			string field = rest.Substring(0, eq).Trim();
			string value = rest.Substring(eq + 1);
			if (value.StartsWith(" "))
				value = value.Substring(1);
			Render();
			if (items.Any(i => i.Dialog))
				return "a dialog is open: choose one of its buttons, or back";
			Item input = Find(items.Where(i => i.Type != null).ToList(), field);
			if (input == null)
			{
				// A label names the field after it.
				Item label = Find(items.Where(i => i.Kind == "label").ToList(), field);
				int at = label == null ? -1 : items.IndexOf(label);
				input = at < 0 ? null : items.Skip(at + 1).Take(3).FirstOrDefault(i => i.Type != null);
			}
			if (input == null)
				return items.Any(i => (i.Kind == "entry" || i.Kind == "editor" || i.Kind == "search") && Matches(i, field, 2))
					? "the field \"" + field + "\" is disabled" : "no field \"" + field + "\"";
			input.Type(value);
			return "";
		}

		// The field: a date, time, picker or slider by what it shows, else by its kind, else the first after the label.
		string PickValue(string rest)
		{
			int eq = rest.IndexOf('=');
			if (eq < 0)
				return "pick <shown value, kind or label> = <value>";
			string field = rest.Substring(0, eq).Trim();
			string value = rest.Substring(eq + 1).Trim();
			Render();
			if (items.Any(i => i.Dialog))
				return "a dialog is open: choose one of its buttons, or back";
			var pickable = items.Where(i => i.Pick != null).ToList();
			Item input = Find(pickable, field) ?? pickable.FirstOrDefault(i => string.Equals(i.Kind, field, StringComparison.OrdinalIgnoreCase));
			if (input == null)
			{
				Item label = Find(items.Where(i => i.Kind == "label").ToList(), field);
				int at = label == null ? -1 : items.IndexOf(label);
				input = at < 0 ? null : items.Skip(at + 1).Take(4).FirstOrDefault(i => i.Pick != null);
			}
			if (input == null)
				return "no date, time, picker or slider \"" + field + "\"";
			return input.Pick(value);
		}

		static string Choose(string button)
		{
			if (FormsScreen.OpenDialogs.Count > 0)
				return FormsScreen.Choose(button) ? "" : "the open dialog has no button \"" + button + "\"";
			Dialog dialog = Dialog.Showing.LastOrDefault();
			if (dialog is AlertDialog alert)
			{
				var target = alert.Buttons.Values.FirstOrDefault(b => string.Equals(b.Text, button, StringComparison.OrdinalIgnoreCase));
				if (target == null)
					return "the open dialog has no button \"" + button + "\"";
				target.PerformClick();
				return "";
			}
			return "no dialog is open";
		}

		// key=value pairs; a value may be in double quotes.
		static Dictionary<string, string> Pairs(string text)
		{
			var data = new Dictionary<string, string>();
			int i = 0;
			while (i < text.Length)
			{
				while (i < text.Length && text[i] == ' ')
					i++;
				if (i >= text.Length)
					break;
				int eq = text.IndexOf('=', i);
				if (eq < 0)
					return null;
				string key = text.Substring(i, eq - i).Trim();
				i = eq + 1;
				string value;
				if (i < text.Length && text[i] == '"')
				{
					int close = text.IndexOf('"', i + 1);
					if (close < 0)
						close = text.Length;
					value = text.Substring(i + 1, close - i - 1);
					i = close + 1;
				}
				else
				{
					int end = text.IndexOf(' ', i);
					if (end < 0)
						end = text.Length;
					value = text.Substring(i, end - i);
					i = end;
				}
				data[key] = value;
			}
			return data.Count == 0 ? null : data;
		}

		/// <summary>
		/// Closes the app as its task is removed: each activity, front first, is paused, stopped
		/// and destroyed; then the main loop ends.
		/// </summary>
		public void Quit()
		{
			if (thread == null || quit)
				return;
			loop.Invoke(() =>
			{
				foreach (Activity activity in Host.Activities.Reverse())
					activity.Finish();
			});
			DateTime end = DateTime.UtcNow.AddSeconds(10);
			while (Host.Activities.Count > 0 && DateTime.UtcNow < end)
				Thread.Sleep(20);
			quit = true;
			loop.Quit();
			thread.Join(TimeSpan.FromSeconds(5));
		}
	}
}
