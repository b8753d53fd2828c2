// Stands in for the user's eyes on the device: what the current page, its dialogs, toasts and notifications show, with what a finger can reach.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android;
using Android.App;
using Plugin.Toasts;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace Device
{
	public sealed partial class Screen
	{
		/// <summary>One thing on screen: its line, its text, and what a tap or typing does to it.</summary>
		sealed class Item
		{
			public string Kind;
			public string Text;
			public int Depth;
			public string Line;
			public Action Tap;
			public Action<string> Type;
			public Action Enter;
			// What picking a value does (a date, a time, a picker's item, a slider's value); the answer is what went wrong.
			public Func<string, string> Pick;
			public bool Dialog;
			// The tap belongs to a view around this one (the row, the card), not to it.
			public bool Inherited;
			// The list row's cell, whose context actions a hold offers.
			public Cell Cell;
			// What a list row's cell shows, read apart (for press).
			public List<Item> Inner;
			// The view shown (labels, switches and checkboxes), for what stands beside it.
			public Element View;
			// What dragging a map until its centre is at a position does.
			public Action<double, double> Pan;
		}

		List<Item> items = new List<Item>();

		/// <summary>Reads the screen (on the main loop): one line per thing shown.</summary>
		string Render()
		{
			items = new List<Item>();
			Activity activity = Host.CurrentActivity;
			Page page = FormsScreen.CurrentPage;
			if (activity == null)
				Add("screen", "(the app is not on screen)", 0, null);
			else if (activity is FormsAppCompatActivity && page != null)
				ReadPage(page);
			else
			{
				Add("activity", activity.GetType().Name, 0, null, "== " + activity.GetType().Name + " ==");
				if (activity is ExternalActivity)
					Add("app", activity.ToString(), 1, null, activity.ToString());
				if (activity.ContentView != null)
					ReadNative(activity.ContentView, 1);
			}
			foreach (object dialog in FormsScreen.OpenDialogs)
				ReadDialog(dialog);
			foreach (Dialog dialog in Dialog.Showing)
				ReadNativeDialog(dialog);
			foreach (ShownToast toast in ToastNotificatorImplementation.Open)
			{
				ShownToast t = toast;
				Add("toast", t.Title + " " + t.Description, 0, t.Clickable ? () => ToastNotificatorImplementation.Tap(t) : null, "toast " + t);
			}
			foreach (var pair in Android.App.NotificationManager.Active)
			{
				int id = pair.Key;
				Add("notification", pair.Value.Title + " " + pair.Value.Text, 0, () => Android.App.NotificationManager.Tap(id), "notification " + pair.Value);
			}
			var text = new StringBuilder();
			foreach (Item item in items.Where(i => i.Line != null))
			{
				string indent = new string(' ', item.Depth * 2);
				text.Append(indent).AppendLine(item.Line.Replace("\n", "\n" + indent + "    "));
			}
			return text.ToString();
		}

		Item Add(string kind, string text, int depth, Action tap, string line = null)
		{
			var item = new Item { Kind = kind, Text = text ?? "", Depth = depth, Tap = tap, Line = line ?? kind + " " + text };
			if (tap != null && line == null && kind == "label")
				item.Line += "  (tap)";
			items.Add(item);
			return item;
		}

		void ReadPage(Page page)
		{
			string header = "== " + (string.IsNullOrEmpty(page.Title) ? "(no title)" : page.Title) + " == (" + page.GetType().Name + ")";
			if (page.IsBusy)
				header += " busy";
			Add("page", page.Title, 0, null, header);

			// The bar: the menu button of a MasterDetailPage, the tabs, and the toolbar items of the page and its containers.
			var toolbar = new List<ToolbarItem>();
			for (Element e = page; e != null; e = e.Parent)
			{
				if (e is Page p)
					toolbar.AddRange(p.ToolbarItems.Where(t => !toolbar.Contains(t)));
				if (e is FlyoutPage flyout && !flyout.IsPresented && flyout.Detail != null && IsAncestor(flyout.Detail, page))
					Add("toolbar", "Menu", 1, () => flyout.IsPresented = true, "toolbar [Menu]");
				if (e is MultiPage<Page> tabs && tabs != page)
				{
					var titles = tabs.Children.Select(c => c == tabs.CurrentPage ? "[" + c.Title + "]" : c.Title);
					Add("tabs", "", 1, null, "tabs: " + string.Join(" | ", titles));
					foreach (Page child in tabs.Children)
					{
						Page tab = child;
						items.Add(new Item { Kind = "tab", Text = tab.Title ?? "", Depth = 1, Tap = () => tabs.CurrentPage = tab, Line = null });
					}
				}
			}
			foreach (ToolbarItem t in toolbar)
			{
				ToolbarItem tool = t;
				Add("toolbar", tool.Text, 1, tool.IsEnabled ? () => ((IMenuItemController)tool).Activate() : null, "toolbar [" + tool.Text + "]" + (tool.IsEnabled ? "" : " (disabled)"));
			}
			Walk(page, 1, null);
		}

		static bool IsAncestor(Element ancestor, Element e)
		{
			for (; e != null; e = e.Parent)
				if (e == ancestor)
					return true;
			return false;
		}

		static string LabelText(Label label) =>
			label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

		static string Quote(string s) => "\"" + s + "\"";

		// The text a web page shows: its markup, styles and scripts left out.
		static string PageText(string html) => System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(
			System.Text.RegularExpressions.Regex.Replace(html ?? "", "<(style|script)[^>]*>.*?</\\1>|<[^>]*>", " ", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase), "\\s+", " ")).Trim();

		/// <summary>A view and what it holds, in the order a user reads them.</summary>
		void Walk(Element e, int depth, Action inheritedTap)
		{
			if (e is VisualElement visual && !visual.IsVisible)
				return;
			Action tap = OwnTap(e) ?? inheritedTap;
			bool inherited = tap != null && tap == inheritedTap;
			if (e is VisualElement v && !v.IsEnabled)
				tap = null;
			string disabled = e is VisualElement ve && !ve.IsEnabled ? " (disabled)" : "";
			switch (e)
			{
				case Button button:
					string name = string.IsNullOrEmpty(button.Text) ? (button.ImageSource as FileImageSource)?.File : button.Text;
					Add("button", name, depth, button.IsEnabled ? (Action)button.SendClicked : null, "button [" + name + "]" + disabled);
					return;
				case Entry entry:
					AddInput("entry", entry.Placeholder, entry.IsPassword && !string.IsNullOrEmpty(entry.Text) ? new string('•', entry.Text.Length) : entry.Text, depth, entry, disabled);
					return;
				case Editor editor:
					AddInput("editor", editor.Placeholder, editor.Text, depth, editor, disabled);
					return;
				case SearchBar search:
					AddInput("search", search.Placeholder, search.Text, depth, search, disabled);
					return;
				case Label label:
					string text = LabelText(label);
					if (!string.IsNullOrWhiteSpace(text))
					{
						Item shownLabel = Add("label", text, depth, tap);
						shownLabel.Inherited = inherited;
						shownLabel.View = label;
					}
					return;
				case Switch toggle:
					Add("switch", toggle.IsToggled ? "on" : "off", depth, toggle.IsEnabled ? () => toggle.IsToggled = !toggle.IsToggled : null, "switch " + (toggle.IsToggled ? "[on]" : "[off]") + disabled).View = toggle;
					return;
				case CheckBox box:
					Add("switch", box.IsChecked ? "on" : "off", depth, box.IsEnabled ? () => box.IsChecked = !box.IsChecked : null, "checkbox " + (box.IsChecked ? "[x]" : "[ ]") + disabled).View = box;
					return;
				case Picker picker:
					Add("picker", picker.Title, depth, null, "picker " + Quote(picker.Title) + ": " + picker.SelectedItem + disabled).Pick = picker.IsEnabled ? value => PickItem(picker, value) : null;
					return;
				case DatePicker date:
					Add("date", date.Date.ToString(date.Format), depth, null, "date " + date.Date.ToString(date.Format) + disabled).Pick = date.IsEnabled ? value => PickDate(date, value) : null;
					return;
				case TimePicker time:
					Add("time", time.Time.ToString(), depth, null, "time " + time.Time + disabled).Pick = time.IsEnabled ? value => PickTime(time, value) : null;
					return;
				case Slider slider:
					Add("slider", slider.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), depth, null, "slider " + slider.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " (" + slider.Minimum + ".." + slider.Maximum + ")" + disabled).Pick = slider.IsEnabled ? value => PickValue(slider, value) : null;
					return;
				case ActivityIndicator indicator:
					if (indicator.IsRunning)
						Add("busy", "", depth, null, "(busy)");
					return;
				case Image image:
					if (tap != null)
						Add("image", (image.Source as FileImageSource)?.File ?? "", depth, tap, "image " + ((image.Source as FileImageSource)?.File ?? "") + "  (tap)").Inherited = inherited;
					return;
				case WebView web when web.Source is HtmlWebViewSource page:
					string pageText = PageText(page.Html);
					if (pageText != "")
						Add("web", pageText, depth, tap, "web " + pageText);
					return;
				case WebView web when (FormsScreen.RendererOf(web) as Xamarin.Forms.Platform.Android.WebViewRenderer)?.Control is Android.Webkit.WebView shown && shown.Progress == 100:
					string urlText = PageText(shown.Text ?? "");
					if (urlText != "")
						Add("web", urlText, depth, tap, "web " + urlText);
					return;
				case ListView list:
					ReadList(list, depth);
					return;
				case TableView table:
					ReadTable(table, depth);
					return;
				case Xamarin.Forms.Maps.Map map:
					ReadMap(map, depth);
					return;
			}
			foreach (Element child in ((IElementController)e).LogicalChildren.ToList())
				Walk(child, depth, tap);
		}

		// What a tap on the view itself does: its tap gesture, as many taps as it asks for.
		static Action OwnTap(Element e)
		{
			if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer recognizer)
				return () =>
				{
					for (int i = 0; i < recognizer.NumberOfTapsRequired; i++)
						recognizer.SendTapped(view);
				};
			return null;
		}

		// The dialog's OK, as the platform's renderer passes it on: a date picker that offers SetDate gets it, else its Date.
		static string PickDate(DatePicker picker, string value)
		{
			if (!DateTime.TryParseExact(value, picker.Format, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out DateTime date)
				&& !DateTime.TryParse(value, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out date))
				return "not a date: " + value;
			var set = picker.GetType().GetMethod("SetDate", new[] { typeof(DateTime) });
			if (set != null)
				set.Invoke(picker, new object[] { date.Date });
			else
				picker.SetValueFromRenderer(DatePicker.DateProperty, date.Date);
			return "";
		}

		static string PickTime(TimePicker picker, string value)
		{
			if (!TimeSpan.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out TimeSpan time))
				return "not a time (h:mm): " + value;
			picker.SetValue(TimePicker.TimeProperty, time);
			return "";
		}

		static string PickItem(Picker picker, string value)
		{
			var names = (picker.ItemsSource?.Cast<object>() ?? picker.Items).Select(i => i?.ToString()).ToList();
			int index = names.FindIndex(n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase));
			if (index < 0)
				return "the picker has no item \"" + value + "\" (" + string.Join(", ", names) + ")";
			picker.SetValueFromRenderer(Picker.SelectedIndexProperty, index);
			return "";
		}

		static string PickValue(Slider slider, string value)
		{
			if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number))
				return "not a number: " + value;
			slider.SetValueFromRenderer(Slider.ValueProperty, number);
			return "";
		}

		void AddInput(string kind, string placeholder, string text, int depth, InputView input, string disabled)
		{
			var item = Add(kind, placeholder, depth, null, kind + " " + Quote(placeholder ?? "") + ": " + text + disabled);
			if (input.IsEnabled)
			{
				item.Type = value => TypeInto(input, value);
				item.Enter = () => PressAction(input);
			}
		}

		/// <summary>A finger in the field, the keys, and a tap elsewhere: the field gets focus, its text and loses focus.</summary>
		static void TypeInto(InputView input, string value)
		{
			input.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
			BindableProperty property = input is Entry ? Entry.TextProperty : input is Editor ? Editor.TextProperty : SearchBar.TextProperty;
			input.SetValueFromRenderer(property, value);
			input.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
		}

		/// <summary>
		/// A map: its camera and the markers on it (a tap on a marker taps its info window), and
		/// its my-location button; a map with no renderer shows the Forms pins.
		/// </summary>
		void ReadMap(Xamarin.Forms.Maps.Map map, int depth)
		{
			Android.Gms.Maps.GoogleMap google = ((FormsScreen.RendererOf(map) as Xamarin.Forms.Maps.Android.MapRenderer)?.Control)?.Map;
			if (google == null)
			{
				Add("map", "", depth, null, "map: " + map.Pins.Count + " pins");
				foreach (Xamarin.Forms.Maps.Pin pin in map.Pins)
					Add("pin", pin.Label + " " + pin.Address, depth + 1, null, "pin: " + pin.Label + " | " + pin.Address);
				return;
			}
			var markers = google.Markers.ToList();
			Add("map", "", depth, null, string.Format(System.Globalization.CultureInfo.InvariantCulture, "map ({0:F4},{1:F4}) zoom {2:F1}: {3} pins",
				google.Target.Latitude, google.Target.Longitude, google.Zoom, markers.Count)).Pan = google.Drag;
			if (google.MyLocationEnabled)
				Add("button", "my location", depth + 1, google.TapMyLocationButton, "button [my location]");
			foreach (Android.Gms.Maps.Model.Marker marker in markers)
				Add("pin", marker.Title + " " + marker.Snippet, depth + 1, () => google.TapInfoWindow(marker), "pin: " + marker.Title + " | " + marker.Snippet);
		}

		void ReadList(ListView list, int depth)
		{
			Add("list", "", depth, null, "list" + (list.IsRefreshing ? " (refreshing)" : ""));
			if (list.HeaderElement != null)
				Walk(list.HeaderElement, depth + 1, null);
			ITemplatedItemsList<Cell> templated = list.TemplatedItems;
			if (list.IsGroupingEnabled)
			{
				for (int g = 0; g < templated.Count; g++)
				{
					var group = templated.GetGroup(g);
					if (group.HeaderContent != null)
						ReadCell(group.HeaderContent, depth + 1, null, "group");
					for (int i = 0; i < group.Count; i++)
					{
						int gi = g, ii = i;
						Cell cell = group[i];
						int at = items.Count;
						ReadCell(cell, depth + 2, () => list.NotifyRowTapped(gi, ii, cell), "row");
						if (items.Count > at)
							items[at].Cell = cell;
					}
				}
			}
			else
			{
				for (int i = 0; i < templated.Count; i++)
				{
					int ii = i;
					Cell cell = templated[i];
					int at = items.Count;
					ReadCell(cell, depth + 1, () => list.NotifyRowTapped(ii, cell), "row");
					if (items.Count > at)
						items[at].Cell = cell;
				}
			}
			if (list.FooterElement != null)
				Walk(list.FooterElement, depth + 1, null);
		}

		void ReadTable(TableView table, int depth)
		{
			Add("table", "", depth, null, "table");
			var model = ((ITableViewController)table).Model;
			int s = 0;
			foreach (TableSection section in table.Root)
			{
				if (!string.IsNullOrEmpty(section.Title))
					Add("section", section.Title, depth + 1, null, "section " + section.Title);
				int r = 0;
				foreach (Cell c in section)
				{
					int si = s, ri = r;
					ReadCell(c, depth + 2, () => model.RowSelected(si, ri), "row");
					r++;
				}
				s++;
			}
		}

		/// <summary>A cell: one row line with its texts; the buttons, fields and tappable labels in it follow.</summary>
		void ReadCell(Cell cell, int depth, Action tapRow, string kind)
		{
			if (!cell.IsEnabled)
				tapRow = null;
			switch (cell)
			{
				case SwitchCell sw:
					Add("switch", sw.Text, depth, sw.IsEnabled ? () => sw.On = !sw.On : null, "switch " + Quote(sw.Text) + " " + (sw.On ? "[on]" : "[off]"));
					return;
				case EntryCell entryCell:
					var item = Add("entry", entryCell.Label, depth, null, "entry " + Quote(entryCell.Label ?? entryCell.Placeholder) + ": " + entryCell.Text);
					item.Type = value => entryCell.Text = value;
					return;
				case TextCell textCell:
					Add(kind, textCell.Text + " " + textCell.Detail, depth, tapRow, kind + ": " + string.Join(" | ", new[] { textCell.Text, textCell.Detail }.Where(t => !string.IsNullOrEmpty(t))));
					return;
				case ViewCell viewCell:
					if (viewCell.View == null || !viewCell.View.IsVisible)
						return;
					// The cell's own things, read apart, then joined into the row's line.
					var outer = items;
					items = new List<Item>();
					Walk(viewCell.View, depth + 1, null);
					var inner = items;
					items = outer;
					var texts = inner.Where(i => i.Kind == "label").Select(i => i.Text).ToList();
					// A tap gesture on the cell's view takes the row's taps.
					Action tapView = viewCell.View.IsEnabled ? OwnTap(viewCell.View) : null;
					Add(kind, string.Join(" ", texts), depth, tapView ?? tapRow, kind + ": " + string.Join(" | ", texts)).Inner = inner;
					// Then what in the row answers a tap of its own, and its fields.
					foreach (Item i in inner)
					{
						if ((i.Kind == "label" || i.Kind == "image") && (i.Tap == null || i.Inherited))
							continue;
						items.Add(i);
					}
					return;
			}
		}

		void ReadDialog(object dialog)
		{
			switch (dialog)
			{
				case AlertArguments alert:
					Add("alert", alert.Title + " " + alert.Message, 0, null, "alert " + Quote(alert.Title) + ": " + alert.Message
						+ (alert.Accept != null ? " [" + alert.Accept + "]" : "") + (alert.Cancel != null ? " [" + alert.Cancel + "]" : "")).Dialog = true;
					break;
				case ActionSheetArguments sheet:
					var buttons = (sheet.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { sheet.Destruction, sheet.Cancel }).Where(b => b != null);
					Add("sheet", sheet.Title, 0, null, "sheet " + Quote(sheet.Title) + ": " + string.Concat(buttons.Select(b => "[" + b + "] "))).Dialog = true;
					break;
			}
		}

		void ReadNativeDialog(Dialog dialog)
		{
			Add("dialog", dialog.Title, 0, null, "dialog " + dialog).Dialog = true;
			if (dialog.ContentView != null)
				ReadNative(dialog.ContentView, 1);
		}

		// The android:id a layout gave the view, as the app's Resource.Id names it ("#multi_image_finish").
		static string IdName(AView view)
		{
			Type ids = Host.CurrentActivity?.GetType().Assembly.GetTypes().FirstOrDefault(t => t.Name == "Id" && t.DeclaringType?.Name == "Resource");
			var field = ids?.GetFields().FirstOrDefault(f => f.IsLiteral && f.GetRawConstantValue() is int id && id == view.Id);
			return field == null ? "" : "#" + field.Name;
		}

		/// <summary>An activity or dialog drawn with Android views: their texts, buttons and fields.</summary>
		void ReadNative(AView view, int depth)
		{
			if (view.Visibility != Android.Views.ViewStates.Visible)
				return;
			switch (view)
			{
				case Android.Widget.EditText edit:
					Add("entry", edit.Hint, depth, null, "entry " + Quote(edit.Hint ?? "") + ": " + edit.Text).Type = value => edit.Text = value;
					return;
				case Android.Widget.Button button:
					string name = string.IsNullOrEmpty(button.Text) ? IdName(button) : button.Text;
					Add("button", name, depth, button.Enabled ? () => button.PerformClick() : null, "button [" + name + "]");
					return;
				case AView clickable when clickable.HasOnClickListeners && !(view is Android.Widget.TextView tv && !string.IsNullOrWhiteSpace(tv.Text)):
					// A view that answers a tap but shows no text (an icon, a layout): named by its id.
					Add("button", IdName(clickable), depth, clickable.Enabled ? () => clickable.PerformClick() : null, "button [" + IdName(clickable) + "]");
					if (clickable is AViewGroup inner)
						for (int i = 0; i < inner.ChildCount; i++)
							ReadNative(inner.GetChildAt(i), depth + 1);
					return;
				case Android.Widget.TextView textView:
					if (!string.IsNullOrWhiteSpace(textView.Text))
						Add("label", textView.Text, depth, null);
					return;
				case AViewGroup group:
					for (int i = 0; i < group.ChildCount; i++)
						ReadNative(group.GetChildAt(i), depth);
					return;
			}
		}
	}
}
