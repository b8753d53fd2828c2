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
  type <placeholder or label> = <text>   into an entry or editor
  toggle <label>                  the switch or checkbox of the label's row
  pick <picker title> = <item>    choose an item of a picker
  choose <button>                 a button of the open alert, action sheet or dialog
  back                            the back key
  push key=value ...              a push message to the app (values with spaces in ""quotes"")
  location <lat> <lng>            the GPS position
  photo <file>                    the picture the camera takes next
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
		/// custom API target, Google's base URL, and S3's endpoint for the AWS SDK, all on the
		/// server at the given address.
		/// </summary>
		public static void Configure(string dataFolder, string server)
		{
			if (!string.IsNullOrEmpty(dataFolder))
				PCLStorage.FileSystem.AppDataFolder = Path.GetFullPath(dataFolder);
			string root = server.TrimEnd('/');
			talraRel.Helpers.Settings.APITarget = "Custom";
			talraRel.Helpers.Settings.APICustomTarget = root + "/api/";
			talraRel.Helpers.Settings.GoogleApiBaseUrl = root + "/maps/api/";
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
				case "type":
					return TypeText(rest);
				case "toggle":
					return Toggle(rest);
				case "pick":
					return Pick(rest);
				case "choose":
					return Choose(rest);
				case "back":
					Host.Back();
					return "";
				case "push":
					var data = Pairs(rest);
					if (data == null)
						return "push key=value ...";
					Firebase.Messaging.FirebaseMessagingService.Deliver(Android.App.Application.Context, data);
					return "";
				case "location":
					string[] parts = rest.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
						|| !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lng))
						return "location <lat> <lng>";
					Host.Location = new Android.Locations.Location("gps")
					{
						Latitude = lat,
						Longitude = lng,
						Accuracy = 5,
						Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
					};
					return "";
				case "photo":
					if (!File.Exists(rest))
						return "no file " + rest;
					Host.CameraPicture = Path.GetFullPath(rest);
					return "";
				default:
					return "unknown command " + verb + " (help lists them)";
			}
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
			Item target = Find(items.Where(i => i.Tap != null).ToList(), text);
			if (target == null)
				return Find(items, text) != null ? "\"" + text + "\" is shown but does not answer a tap" : "nothing shown as \"" + text + "\"";
			target.Tap();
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

		// A picker (by its title) set to one of its items (by its text).
		string Pick(string rest)
		{
			int eq = rest.IndexOf('=');
			if (eq < 0)
				return "pick <picker title> = <item>";
			string title = rest.Substring(0, eq).Trim(), choice = rest.Substring(eq + 1).Trim();
			Render();
			if (items.Any(i => i.Dialog))
				return "a dialog is open: choose one of its buttons, or back";
			Item shown = Find(items.Where(i => i.Kind == "picker").ToList(), title);
			if (!(shown?.View is Xamarin.Forms.Picker picker))
				return shown == null ? "no picker \"" + title + "\"" : "the picker \"" + title + "\" is disabled";
			int index = picker.Items.IndexOf(picker.Items.FirstOrDefault(x => string.Equals(x, choice, StringComparison.OrdinalIgnoreCase))
				?? picker.Items.FirstOrDefault(x => x.Contains(choice, StringComparison.OrdinalIgnoreCase)));
			if (index < 0)
				return "the picker \"" + title + "\" has no item \"" + choice + "\" (" + string.Join(" | ", picker.Items) + ")";
			picker.SelectedIndex = index;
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
