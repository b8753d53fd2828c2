// Stand-in for the Xam.Plugins.Settings package: app settings kept in a file of the app's data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Plugin.Settings.Abstractions
{
	public interface ISettings
	{
		/// <summary>
		/// Only bool, string, DateTime, double and int are offered in this stub, while the plugin
		/// also takes types such as long, float, decimal and Guid.
		/// </summary>
		bool GetValueOrDefault(string key, bool defaultValue);
		string GetValueOrDefault(string key, string defaultValue);
		DateTime GetValueOrDefault(string key, DateTime defaultValue);
		double GetValueOrDefault(string key, double defaultValue);
		int GetValueOrDefault(string key, int defaultValue);

		/// <summary>
		/// These return nothing in this stub, unlike the plugin, whose AddOrUpdateValue returns a
		/// bool telling whether the stored value changed.
		/// </summary>
		void AddOrUpdateValue(string key, bool value);
		void AddOrUpdateValue(string key, string value);
		void AddOrUpdateValue(string key, DateTime value);
		void AddOrUpdateValue(string key, double value);
		void AddOrUpdateValue(string key, int value);
	}
}

namespace Plugin.Settings
{
	using Plugin.Settings.Abstractions;

	public static class CrossSettings
	{
		public static ISettings Current { get; } = new FileSettings();
	}

	/// <summary>
	/// Every value is stored as invariant text under its key in
	/// &lt;FileSystem.AppDataFolder&gt;/settings.json and written through on each update, so it is
	/// read back on the next run. A value is parsed as the type of the default asked for; text
	/// that does not parse as that type throws.
	/// </summary>
	class FileSettings : ISettings
	{
		readonly object gate = new object();
		string loadedPath;
		Dictionary<string, string> values;

		static string FilePath => Path.Combine(PCLStorage.FileSystem.AppDataFolder, "settings.json");

		Dictionary<string, string> Values()
		{
			var path = FilePath;
			if (values == null || loadedPath != path)
			{
				values = File.Exists(path)
					? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
					: new Dictionary<string, string>();
				loadedPath = path;
			}
			return values;
		}

		T Get<T>(string key, T defaultValue, Func<string, T> parse)
		{
			lock (gate)
			{
				return Values().TryGetValue(key, out var text) && text != null ? parse(text) : defaultValue;
			}
		}

		void Set(string key, string text)
		{
			lock (gate)
			{
				var all = Values();
				all[key] = text;
				Directory.CreateDirectory(Path.GetDirectoryName(loadedPath));
				var temp = loadedPath + ".tmp";
				File.WriteAllText(temp, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
				File.Move(temp, loadedPath, true);
			}
		}

		public bool GetValueOrDefault(string key, bool defaultValue) => Get(key, defaultValue, bool.Parse);

		public string GetValueOrDefault(string key, string defaultValue) => Get(key, defaultValue, s => s);

		public DateTime GetValueOrDefault(string key, DateTime defaultValue) =>
			Get(key, defaultValue, s => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));

		public double GetValueOrDefault(string key, double defaultValue) =>
			Get(key, defaultValue, s => double.Parse(s, CultureInfo.InvariantCulture));

		public int GetValueOrDefault(string key, int defaultValue) =>
			Get(key, defaultValue, s => int.Parse(s, CultureInfo.InvariantCulture));

		public void AddOrUpdateValue(string key, bool value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

		public void AddOrUpdateValue(string key, string value) => Set(key, value);

		public void AddOrUpdateValue(string key, DateTime value) => Set(key, value.ToString("o", CultureInfo.InvariantCulture));

		public void AddOrUpdateValue(string key, double value) => Set(key, value.ToString("R", CultureInfo.InvariantCulture));

		public void AddOrUpdateValue(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));
	}
}
