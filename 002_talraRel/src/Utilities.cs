/*
 * Static extension helpers for money, date and distance formatting, string cleanup and validation
 * (emails and postal codes), launching maps apps, connectivity-gated callbacks, and pruning local
 * storage. OpenMap, ShowNearby and ShowDirections share Settings.IOSMapsPreference and
 * Settings.IOSMapsPreferenceSet. On iOS, the first call that has a page and finds Google Maps
 * installed asks the user which app to open and stores the answer, and later calls reuse it.
 * CleanArchives runs a staged sweep of storage: old logs, archived responses tied to recent
 * approved visits, files older than 21 days, and unreferenced survey media older than 14 days. It
 * relies on LoadAsModel, RemoveMediaCacheItem and the shared App state (Responses, Surveys, User).
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Newtonsoft.Json;
using PCLStorage;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using System.Globalization;
using Plugin.Toasts;
using Survey.Helper;
using talraRel.Helpers;

namespace talraRel
{
	public static class Utilities
	{
		/// <summary>
		/// Deep copy through a JSON round trip, so only members Json.NET serializes survive. A null
		/// source serializes to "null" and comes back as default(T).
		/// </summary>
		public static T Clone<T>(this T source)
		{
			return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
		}

		/// <summary>
		/// Divides by 100 and formats with the current culture's currency pattern; under en-US,
		/// 1999 becomes 19.99 and then "$19.99".
		/// </summary>
		public static string FormatCents(this double val)
		{
			return (val / 100).ToString("c");
		}

		public static string FormatCents(this int val)
		{
			// Converting first avoids integer division, which would turn 5 cents into 0 instead of
			// 0.05.
			return Convert.ToDouble(val).FormatCents();
		}

		public static string OnNull(this string val, string replacement = "")
		{
			// Empty strings are replaced as well as null, but whitespace-only strings are kept.
			return (string.IsNullOrEmpty(val)) ? replacement : val;
		}

		public static string ToAbbreviatedMonthString(this DateTime date)
		{
			// Produces the abbreviated month name, a period, the two-digit day, a comma and the
			// four-digit year; month 3, day 5 under en-US gives "Mar. 05, " followed by the year.
			return $"{CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(date.Month)}. {date.ToString("dd, yyyy")}";
		}

		public static string ToAbbreviatedMonthTimeString(this DateTime date)
		{
			// Same month-and-day prefix with no year, then the 12-hour time in parentheses; 14:05
			// under en-US gives "(2:05 PM)".
			return $"{CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(date.Month)}. {date.ToString("dd")} ({date.ToString("%h:mm tt")})";
        }

		public static string CleanForJS(this string s)
        {
			// Null yields an empty string so callers can chain without checks.
			if (s == null)
				return string.Empty;
			
			// Quotes, backslashes and these control characters are removed, not escaped, so the
			// text changes: "it's" becomes "its".
			return s.Replace("'", "")
					.Replace("\"", "")
					.Replace("\b", "")
					.Replace("\t", "")
					.Replace("\f", "")
					.Replace("\r", "")
					.Replace("\n", "")
					.Replace("\\", "");
		}

		public static List<string> CleanForJsArray(this string jsString, bool excludeEmpty = true, char delim = ',')
        {
			// Null input becomes "", which splits into one empty item and is then dropped when
			// excludeEmpty is true, giving an empty list.
			var cleanJs = jsString.OnNull("").CleanForJS();

			// Trace: "['a', 'b',,]" loses its quotes to become "[a, b,,]", then its brackets,
			// splits into "a", " b", "", "", and after trimming and filtering leaves "a" and "b".
			var items = cleanJs.Replace("[", "")
							   .Replace("]", "")
							   .Split(delim)
							   .Select(x => x.OnNull("").Trim())
							   .ToList();
			
			if (excludeEmpty)
			{
				// IsValid keeps only non-empty items; trimming has already turned whitespace-only
				// items into empty ones.
				items = items.Where(x => x.IsValid()).ToList();
			}

			return items;
        }

		public static string CountryFromLocale(object locale)
		{
			if (locale != null)
			{
				// Matches only lower-case, underscore-separated forms, so "en-US" with a hyphen
				// falls through to "(Other)", as does a null locale.
				switch (locale.ToString().ToLower())
				{
					case "en_us":
						return "United States";
					case "en_gb":
						return "United Kingdom";
					case "en_ca":
						return "Canada";
					case "el_gr":
						return "Greece";
					default:
						break;
				}
			}
			return "(Other)";
		}

		public static string ToTitleCase(this string str)
		{
			if (string.IsNullOrWhiteSpace(str))
				return str;

			// Lower-cases everything first, so existing capitals inside words are lost: "iPhone"
			// becomes "Iphone".
			var strArr = str.ToLower().Split(' ');
			var resStr = "";
			var isFirst = true;
			foreach (var strVal in strArr)
			{
				// The separator is added before the empty-word check, so runs of spaces are kept:
				// "a  b" splits into "a", "", "b" and rebuilds as "A  B".
				if (!isFirst)
				{
					resStr += " ";
				}
				else
				{
					isFirst = false;
				}

				if (strVal.Length == 0)
					continue;

				resStr += strVal.Substring(0, 1).ToUpper() + strVal.Substring(1, strVal.Length - 1);
			}

			return resStr;
		}

		public static bool IsValid(this string str)
        {
			// Whitespace-only strings count as valid.
			return !string.IsNullOrEmpty(str);
        }

		/// <summary>
		/// Eager projection into a new list; a null sequence or a null func returns an empty list
		/// instead of throwing.
		/// </summary>
		public static List<TResult> ForEach<T, TResult>(this IEnumerable<T> items, Func<T, TResult> func)
		{
			var list = new List<TResult>();
			if (items == null || func == null)
			{
				return list;
			}

			foreach (T item in items)
			{
				list.Add(func(item));
			}

			return list;
		}

		public static IEnumerable<T> Delete<T>(this IEnumerable<T> items, T item)
		{
			// Enumerable.Except uses set semantics, so every equal copy of item is removed and
			// duplicates of the other elements collapse: [1,2,2,3] minus 3 gives [1,2]. The result
			// is lazy and is computed when enumerated.
			var list = new List<T>();
			list.Add(item);
			return items.Except(list);
		}

		public static Xamarin.Forms.Maps.Position ToMapsPosition(this Position position)
		{
			// The parameter is a nullable position type distinct from the Maps struct; null maps
			// to the default struct, latitude 0 and longitude 0.
			return position != null ? new Xamarin.Forms.Maps.Position(position.Latitude, position.Longitude) : default(Xamarin.Forms.Maps.Position);
		}

		public static async Task OpenMap(this Xamarin.Forms.Maps.Position position, bool isForDirections = false, ContentPage page = null)
		{
			// Fetched up front so every failure branch below can show the same six-second error
			// toast.
			var notifier = DependencyService.Get<IToastNotificator>();

			if (isForDirections)
			{
				if (App.IsAndroid)
                {
					try
					{
						// Android directions first go through the device helper; if it throws, a
						// web directions URL from the current location is tried, and only if that
						// also throws is the toast shown.
						App.DeviceInfo.ShowDirections(position.Latitude, position.Longitude);
					}
					catch 
					{
						try
						{
							Device.OpenUri(new Uri($"http://maps.google.com/?daddr={position.Latitude},{position.Longitude}&saddr=Current+Location"));
						}
						catch 
						{
							await notifier.Notify(ToastNotificationType.Error, "Open Map Unsuccessful", "There was an error trying to open a maps app for directions, please make sure you have a maps app installed and try again.", TimeSpan.FromSeconds(6));
						}
					}
				}
                else
                {
					// The chooser appears only while no choice is stored, Google Maps answers its
					// URL scheme, and a page is available to host the sheet. Cancel or dismissal
					// matches neither branch, so nothing opens and the user is asked again next
					// time.
					if (!Settings.IOSMapsPreferenceSet && App.DeviceInfo.CanOpenUrl("comgooglemaps://") && page != null)
					{
						var res = await page.DisplayActionSheet("Which Maps App Would You Like to Open?", "Cancel", null, "Apple Maps", "Google Maps");

						if (res == "Apple Maps")
						{
							Settings.IOSMapsPreference = false;
							Settings.IOSMapsPreferenceSet = true;
							Device.OpenUri(new Uri($"http://maps.apple.com/?daddr={position.Latitude},{position.Longitude}&saddr=Current+Location"));
						}
						else if (res == "Google Maps")
						{
							Settings.IOSMapsPreference = true;
							Settings.IOSMapsPreferenceSet = true;
							Device.OpenUri(new Uri($"comgooglemaps://?daddr={position.Latitude},{position.Longitude}&saddr="));
						}
					}
					else if (Settings.IOSMapsPreference && App.DeviceInfo.CanOpenUrl("comgooglemaps://"))
					{
						Settings.IOSMapsPreference = true;
						Device.OpenUri(new Uri($"comgooglemaps://?daddr={position.Latitude},{position.Longitude}&saddr="));
					}
					else
					{
						// Apple Maps is the fallback whenever the chooser is not shown and Google
						// is not both preferred and available; the preference is reset to false
						// here.
						Settings.IOSMapsPreference = false;
						Device.OpenUri(new Uri($"http://maps.apple.com/?daddr={position.Latitude},{position.Longitude}&saddr=Current+Location"));
                    }

				}
			}
			else
			{
				if (App.IsAndroid)
				{
					try
					{
						// A geo URI with a 0,0 center and a coordinate query places a pin at the
						// position rather than centering on 0,0.
						Device.OpenUri(new Uri($"geo:0,0?q={position.Latitude},{position.Longitude}"));

					}
					catch
					{
						await notifier.Notify(ToastNotificationType.Error, "Open Map Unsuccessful", "There was an error trying to open maps, please make sure you have Google Play Services installed and try again.", TimeSpan.FromSeconds(6));
					}
				}
                else
                {
					// Same chooser rules as the directions branch, but these URLs show the
					// location instead of routing to it.
					if (!Settings.IOSMapsPreferenceSet && App.DeviceInfo.CanOpenUrl("comgooglemaps://") && page != null)
					{
						var res = await page.DisplayActionSheet("Which Maps App Would You Like to Open?", "Cancel", null, "Apple Maps", "Google Maps");

						if (res == "Apple Maps")
						{
							Settings.IOSMapsPreference = false;
							Settings.IOSMapsPreferenceSet = true;
							Device.OpenUri(new Uri($"http://maps.apple.com/?q={position.Latitude},{position.Longitude}"));
						}
						else if (res == "Google Maps")
						{
							Settings.IOSMapsPreference = true;
							Settings.IOSMapsPreferenceSet = true;
							// Google Maps opens with the traffic layer on; the Apple URL has no
							// equivalent parameter.
							Device.OpenUri(new Uri($"comgooglemaps://?q={position.Latitude},{position.Longitude}&views=traffic"));
						}
					}
					else if (Settings.IOSMapsPreference && App.DeviceInfo.CanOpenUrl("comgooglemaps://"))
					{
						Settings.IOSMapsPreference = true;
						Device.OpenUri(new Uri($"comgooglemaps://?q={position.Latitude},{position.Longitude}&views=traffic"));
					}
					else
					{
						Settings.IOSMapsPreference = false;
						Device.OpenUri(new Uri($"http://maps.apple.com/?q={position.Latitude},{position.Longitude}"));
					}
				}
			}
		}

		public static async Task ShowNearby(this Xamarin.Forms.Maps.Position position, string query = "", ContentPage page = null)
		{
			var notifier = DependencyService.Get<IToastNotificator>();

			// The search text is escaped so spaces or ampersands stay inside the q parameter; an
			// empty query gives an empty q.
			var cleanQuery = Uri.EscapeDataString(query);

			if (App.IsAndroid)
			{
				try
				{

					// Android builds a web URL directly and never consults the stored iOS
					// preference.
					Device.OpenUri(new Uri($"http://maps.google.com/?center={position.Latitude},{position.Longitude}&q={cleanQuery}"));
				}
				catch
				{
					await notifier.Notify(ToastNotificationType.Error, "Open Map Unsuccessful", "There was an error trying to open a maps app for directions, please make sure you have a maps app installed and try again.", TimeSpan.FromSeconds(6));
				}
			}
			else
			{
				// Same chooser and preference rules as OpenMap; Apple Maps takes the position as
				// "near" and Google Maps as "center".
				if (!Settings.IOSMapsPreferenceSet && App.DeviceInfo.CanOpenUrl("comgooglemaps://") && page != null)
				{
					var res = await page.DisplayActionSheet("Which Maps App Would You Like to Open?", "Cancel", null, "Apple Maps", "Google Maps");

					if (res == "Apple Maps")
					{
						Settings.IOSMapsPreference = false;
						Settings.IOSMapsPreferenceSet = true;
						Device.OpenUri(new Uri($"http://maps.apple.com/?near={position.Latitude},{position.Longitude}&q={cleanQuery}"));
					}
					else if (res == "Google Maps")
					{
						Settings.IOSMapsPreference = true;
						Settings.IOSMapsPreferenceSet = true;
						Device.OpenUri(new Uri($"comgooglemaps://?center={position.Latitude},{position.Longitude}&q={cleanQuery}"));
					}
				}
				else if (Settings.IOSMapsPreference && App.DeviceInfo.CanOpenUrl("comgooglemaps://"))
				{
					Settings.IOSMapsPreference = true;
					Device.OpenUri(new Uri($"comgooglemaps://?center={position.Latitude},{position.Longitude}&q={cleanQuery}"));
				}
				else
				{
					Settings.IOSMapsPreference = false;
					Device.OpenUri(new Uri($"http://maps.apple.com/?near={position.Latitude},{position.Longitude}&q={cleanQuery}"));
				}
			}
		}

        /// <summary>
        /// The query is concatenated without escaping, so callers pass text that is already
        /// URL-encoded; a raw "&amp;" would split it into a new parameter.
        /// </summary>
        public static async Task ShowDirections(string query, ContentPage page = null)
        {
            var notifier = DependencyService.Get<IToastNotificator>();

            if (App.IsAndroid)
            {
                try
                {
                    Device.OpenUri(new Uri("http://maps.google.com/?daddr=" + query + "&saddr=Current+Location"));
                }
                catch
                {
                    await notifier.Notify(ToastNotificationType.Error, "Open Map Unsuccessful", "There was an error trying to open a maps app for directions, please make sure you have a maps app installed and try again.", TimeSpan.FromSeconds(6));
                }
            }
            else
            {
                // Same stored-preference and chooser logic as OpenMap, using the query string as
                // the destination.
                if (!Settings.IOSMapsPreferenceSet && App.DeviceInfo.CanOpenUrl("comgooglemaps://") && page != null)
                {
                    var res = await page.DisplayActionSheet("Which Maps App Would You Like to Open?", "Cancel", null, "Apple Maps", "Google Maps");

                    if (res == "Apple Maps")
                    {
                        Settings.IOSMapsPreference = false;
                        Settings.IOSMapsPreferenceSet = true;
                        Device.OpenUri(new Uri("http://maps.apple.com/?daddr=" + query + "&saddr=Current+Location"));
                    }
                    else if (res == "Google Maps")
                    {
                        Settings.IOSMapsPreference = true;
                        Settings.IOSMapsPreferenceSet = true;
                        Device.OpenUri(new Uri("comgooglemaps://?daddr=" + query + "&saddr="));
                    }
                }
                else if (Settings.IOSMapsPreference && App.DeviceInfo.CanOpenUrl("comgooglemaps://"))
                {
                    Settings.IOSMapsPreference = true;
                    Device.OpenUri(new Uri("comgooglemaps://?daddr=" + query + "&saddr="));
                }
                else
                {
                    Settings.IOSMapsPreference = false;
                    Device.OpenUri(new Uri("http://maps.apple.com/?daddr=" + query + "&saddr=Current+Location"));
                }
            }
        }

		public static void OnConnectivity(Action yes, Action no = null)
		{
			// Returns immediately; the connectivity check runs on a pool thread and exactly one
			// callback, if any, is posted to the UI thread. When offline and no is null, nothing
			// runs, and exceptions inside the task never reach the caller.
			Task.Run(async () =>
			{
				if (await App.Api.IsConnected())
				{
					Device.BeginInvokeOnMainThread(() => yes());
				}
				else if (no != null)
				{
					Device.BeginInvokeOnMainThread(() => no());
				}
			});
		}

		public static void DebugPrintLongString(string longstr)
        {
			// Writes the text in 714-character chunks; a 1500-character string prints as 0–713,
			// 714–1427 and a final 72 characters.
			for(int i = 0; i < longstr.Length; i += 714)
            {
				System.Diagnostics.Debug.WriteLine(longstr.Substring(i, Math.Min(longstr.Length - i, 714)));
			}
        }

		/// <summary>
		/// Returns default(T) for empty files and for content that fails to parse; a failure while
		/// reading the file is outside the try and propagates to the caller.
		/// </summary>
		public static async Task<T> LoadAsModel<T>(this IFile file) where T : Model
		{
			string content = await file.ReadAllTextAsync();
			if (!string.IsNullOrEmpty(content))
			{
				// Captured before parsing so the tracking report can include file name, content
				// size and path.
				var file_name = (file?.Name);
				var content_length = content.Length.ToString();
				var path = (file?.Path);

				Exception ex = null;
				try
				{
					return JsonConvert.DeserializeObject<T>(content);
				}
				catch (JsonReaderException)
				{
					ex = new JsonReaderException("Reader exception while attempting to deserialize saved content.");
				}
				catch (JsonSerializationException)
                {
					ex = new JsonSerializationException("Serialization exception while attempting to deserialize saved content.");
                }
				catch (Exception e)
				{
					ex = e;
				}

                if (ex != null)
                {
					var prop = new Dictionary<string, string>();
					prop.Add("file_name", file_name);
					prop.Add("content_length", content_length);
					prop.Add("path", path);
					prop.Add("call", "Utilities.LoadAsModel");
					TrackingHelper.TrackHandledException(ex, prop, TrackingHelper.ExceptionSeverity.WARNING);
                }

                return default(T);
			}
			return default(T);
		}

		/// <summary>
		/// async void: callers cannot await completion or catch its exceptions, and only the
		/// per-file deletes and the MediaFolder stage are guarded.
		/// </summary>
		public static async void CleanArchives()
		{
			Log.Write("Utilities.CleanArchives()-> Archive clean START");

			var _deviceInfo = App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>();
			var activeHistory = await App.Api.GetAssignmentHistory();
			// Approved visits from every history entry, newest completion first, capped at 25;
			// this sequence is lazy and is re-evaluated each time the loop below enumerates it.
			var recentHistory = activeHistory?.entries?.SelectMany(x => x.visits.AsNotNull().Where(y => y.result_status == "approved")).OrderByDescending(x => x.completed_date).Take(25);
			var deletedFiles = new List<string>();
			var responseCount = 0;
			var dualCount = 0;
			var s3Count = 0;
			var oldCount = 0;
			var surveyMediaCount = 0;
			// Free space is sampled before and after the sweep, and the difference is what gets
			// logged and tracked.
			var freeSpaceStart = _deviceInfo.GetAvailableStorageBytes();
			if (App.IsAndroid)
			{
				// Android also clears logs older than the archive span via Log.ClearLogs before
				// the file-based deletion below.
				Log.ClearLogs(DateTime.Today.Subtract(Log.ARCHIVE_LOG_SPAN).ToUniversalTime());
			}
			var logs = await Log.GetLogs(null, DateTime.Today.Subtract(Log.ARCHIVE_LOG_SPAN));

			foreach (var file in logs)
			{
				if (file == null)
					continue;

				try
				{
					await file.DeleteAsync();
					deletedFiles.Add(file.Name);
				}
                catch (Exception ex)
                {
					TrackingHelper.TrackHandledException(
						new Exception("Failed deleting file", ex),
						new Dictionary<string, string>{
							{ "call", "clean_archive_log" },
							{ "file", file?.Name }
						},
						TrackingHelper.ExceptionSeverity.WARNING);
				}
			}

			var active_folder = PCLStorage.FileSystem.Current.LocalStorage;

			if(active_folder != null)
			{
				var files = await active_folder.GetFilesAsync();

				if(files != null)
				{
					// Archived response files are picked by a case-insensitive "responsemodel"
					// substring.
					var response_files = files.Where((PCLStorage.IFile arg) => arg.IsArchive() && arg.Name.ToLower().Contains("responsemodel")).ToList();

					if (recentHistory != null)
					{
						foreach (var file in response_files)
						{
							foreach (var visit in recentHistory)
							{
								// An archive belongs to a visit when the visit's result_id appears
								// anywhere in its file name.
								if (!file.Name.Contains(visit.result_id))
									continue;

								// Unreadable archives are skipped and kept, since LoadAsModel
								// returns null for them.
								var response_model = await file.LoadAsModel<ResponseModel>();
								if (response_model == null)
									continue;

								//Keep archives that still belong to an active response
								var is_active = false;
								if (App.Responses != null)
								{
									foreach (var active_response in App.Responses.responses)
									{
										if (active_response != null && active_response.MatchesResponse(response_model))
										{
											is_active = true;
											break;
										}
									}
								}

								if (is_active)
									continue;

								// Each media file is deleted along with its "min-" prefixed
								// thumbnail; media deletions add to dualCount and thumbnail
								// deletions to s3Count.
								foreach (var media_name in response_model.media.AsNotNull())
								{
									if (await active_folder.CheckExistsAsync(media_name) == ExistenceCheckResult.FileExists)
									{
										var media_file = await active_folder.GetFileAsync(media_name);
										try
										{
											await media_file.DeleteAsync();
											deletedFiles.Add(media_name);
											dualCount++;
										}
										catch (Exception ex)
										{
											TrackingHelper.TrackHandledException(
												new Exception("Failed deleting file", ex),
												new Dictionary<string, string>{
														{ "call", "clean_archive_media" },
														{ "file", media_file?.Name }
												},
												TrackingHelper.ExceptionSeverity.WARNING);
										}
									}

									if (await active_folder.CheckExistsAsync($"min-{media_name}") == ExistenceCheckResult.FileExists)
									{
										var thumbnail_file = await active_folder.GetFileAsync($"min-{media_name}");
										try
										{
											await thumbnail_file.DeleteAsync();
											deletedFiles.Add($"min-{media_name}");
											s3Count++;
										}
										catch (Exception ex)
										{
											TrackingHelper.TrackHandledException(
												new Exception("Failed deleting file", ex),
												new Dictionary<string, string>{
														{ "call", "clean_archive_min" },
														{ "file", thumbnail_file?.Name }
												},
												TrackingHelper.ExceptionSeverity.WARNING);
										}
									}
								}

								//Clean Response
								try
								{
									// The archive itself is deleted only after its media, so a
									// failed archive delete leaves a response whose media are
									// already gone.
									await file.DeleteAsync();
									deletedFiles.Add(file.Name);
									responseCount++;
								}
								catch (Exception ex)
								{
									TrackingHelper.TrackHandledException(
										new Exception("Failed deleting file", ex),
										new Dictionary<string, string>{
												{ "call", "clean_archive_response" },
												{ "file", file?.Name }
										},
										TrackingHelper.ExceptionSeverity.WARNING);
								}
							}
						}
					}

					var responses = App.Responses?.responses ?? new List<SurveyModel>();

					// Local paths of media still attached to in-progress responses; a file is kept
					// when its name contains one of these paths.
					var active_response_media = responses.SelectMany(x => x.current_media_files).AsNotNull().Select(x => x.local_path);

					var preServerFiles = S3Utilities.SafeFilter(files);
					// Files already deleted this run, active response media, anything whose name
					// contains "log.txt", the fixed model store files and the current user's JPEG
					// photo are excluded from age-based deletion.
					var filteredFiles = preServerFiles.Where(file => !deletedFiles.Contains(file.Name) && !active_response_media.Any(file.Name.Contains) && !file.Name.Contains("log.txt") && !file.Name.ToLower().Equals("isurvey.surveylistmodel") && !file.Name.ToLower().Equals("isurvey.usermodel") && !file.Name.ToLower().Equals("isurvey.responselistmodel") && !file.Name.ToLower().Equals("isurvey.recentlocationsmodel") && !file.Name.ToLower().Equals("isurvey.s3archiveresponselistmodel") && !file.Name.ToLower().Equals("isurvey.calendareventlookupmodel") && !file.Name.Equals($"{App.User._id}.jpg"));
					// Deletes files last modified more than 21 days ago: a file modified 22 days
					// ago is earlier than the cutoff, so CompareTo returns a positive value.
					foreach (var file in filteredFiles.Where(file => DateTime.Now.Subtract(new TimeSpan(21, 0, 0, 0)).CompareTo(_deviceInfo.GetFileLastModified(file.Path)) > 0))
					{
						if (await active_folder.CheckExistsAsync(file.Name) != ExistenceCheckResult.FileExists)
							continue;

						try
						{
							// The cache-time entry is dropped before the file so the survey media
							// cache does not keep pointing at a missing file.
							RemoveMediaCacheItem(file);
							await file.DeleteAsync();
							deletedFiles.Add(file.Name);
							oldCount++;
						}
						catch (Exception ex)
						{
							TrackingHelper.TrackHandledException(
								new Exception("Failed deleting file", ex),
								new Dictionary<string, string>{
				{ "call", "clean_archive_file" },
				{ "file", file?.Name }
								},
								TrackingHelper.ExceptionSeverity.WARNING);
						}
					}
				}

				// The whole survey-media stage sits in one try, so a failure ends this stage but
				// still lets the totals be logged and tracked.
				if(await active_folder.CheckExistsAsync("MediaFolder") == ExistenceCheckResult.FolderExists)
                {
					try
                    {
						var media_cache_folder = await active_folder.GetFolderAsync("MediaFolder");
						if (media_cache_folder != null)
						{
							var media_folder_files = await media_cache_folder.GetFilesAsync();
							List<string> local_paths = new List<string>();
							// Skipped while surveys are not loaded or a media download is running,
							// since either could make referenced media look unused.
							if (media_folder_files != null && App.Surveys != null && !App.MediaDownloadInProgress)
							{
								//Get all saved media and thumbnails (images) and combine with saved html files and saved images within html files
								HtmlDocument doc = new HtmlDocument();
								// Collects every local path referenced by survey and question
								// descriptions and by attachments saved locally; one HtmlDocument
								// instance is reused for all parsing.
								foreach (var survey in App.Surveys.combined_surveys.AsNotNull())
								{
									if (survey != null)
									{
										if(survey.description.IsValid())
											local_paths.AddRange(survey.description.ExtractSavedMediaPaths(doc).Where(x => x.IsValid()));
										foreach(var question in survey.all_questions)
                                        {
											if (question.description.IsValid())
												local_paths.AddRange(question.description.ExtractSavedMediaPaths(doc).Where(x => x.IsValid()));
                                        }
										IEnumerable<string> attachmentImgs = survey.attachments.AsNotNull().Where(x => x != null && x.url.IsValid() && x.is_saved_locally).Select(x => x.local_url);
										local_paths.AddRange(attachmentImgs);
									}
								}

								//Clean outside of total loop for speed
								local_paths = local_paths.Distinct().ToList();

								//Cleanup all survey media no longer referenced by the saved surveys
								var media_files_to_clear = media_folder_files.Where(x => !local_paths.Any(p => p.Contains(x.Name)));
								//Restrict to all the ones older than 14 days just to be safe (as far as possibly cleaning up media that might be used in the near future by responses)
								media_files_to_clear = media_files_to_clear.Where(x => DateTime.Now.Subtract(new TimeSpan(14, 0, 0, 0)).CompareTo(_deviceInfo.GetFileLastModified(x.Path)) > 0);

								// A MediaFolder file is kept if any referenced path contains its
								// name; otherwise it is deleted once its last modification is more
								// than 14 days old.
								foreach(var file in media_files_to_clear.AsNotNull())
                                {
									try
									{
										RemoveMediaCacheItem(file);
										await file.DeleteAsync();
										deletedFiles.Add($"MediaFolder/{file.Name}");
										surveyMediaCount++;
									}
									catch (Exception ex)
									{
										TrackingHelper.TrackHandledException(
											new Exception("Failed deleting media file", ex),
											new Dictionary<string, string>{
														{ "call", "clean_archive_file" },
														{ "file", file?.Name }
											},
											TrackingHelper.ExceptionSeverity.WARNING);
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						TrackingHelper.TrackHandledException(new Exception("CleanArchives-> Exception Attempting to Check/Remove Old Survey Media", ex), TrackingHelper.ExceptionSeverity.WARNING);
					}
				}
			}

			var freeSpaceEnd = _deviceInfo.GetAvailableStorageBytes();
			Log.Write("Utilities.CleanArchives()-> Archive clean FINISH, deleted: {0} files, {1} bytes", deletedFiles.Count, freeSpaceStart - freeSpaceEnd);

			var eventProps = new Dictionary<string, string>
			{
				{"Total File Size Removed (bytes)", (freeSpaceStart - freeSpaceEnd).ToString()},
				{"Response Archives Removed", responseCount.ToString()},
				{"Response Media and Thumbnail Files Removed", dualCount.ToString() + " - " + s3Count.ToString()},
				{"Old Files Removed", oldCount.ToString()},
				{"Survey Media Files Removed", surveyMediaCount.ToString()}
			};

			// The event carries the byte difference, per-category counts (media and thumbnails as
			// "media - thumbnails") and the total number of deleted names.
			TrackingHelper.TrackEvent("CleanArchives", "End", null, eventProps, deletedFiles.Count(), CustomMetric.GetMetrics(true)?.ToArray());
		}

		public static bool isImage(this string fileName)
		{
			// These checks look for the extension anywhere in the name, not only at the end, so
			// "a.jpg.txt" counts as an image.
			return fileName.ToLowerInvariant().Contains(".jpeg") || fileName.ToLowerInvariant().Contains(".jpg") || fileName.ToLowerInvariant().Contains(".png") || fileName.ToLowerInvariant().Contains(".tiff");
		}

		public static bool isPdf(this string fileName)
		{
			// Null or empty names return false here before lower-casing.
			return fileName.IsValid() && fileName.ToLowerInvariant().Contains(".pdf");
		}

		public static bool isVideo(this string fileName)
		{
			return fileName.ToLowerInvariant().Contains(".mp4") || fileName.ToLowerInvariant().Contains(".3gp") || fileName.ToLowerInvariant().Contains(".webm");
		}

		public static bool isAudio(this string fileName)
		{
			return fileName.ToLowerInvariant().Contains(".mp3") || fileName.ToLowerInvariant().Contains(".wav") || fileName.ToLowerInvariant().Contains(".ogg") || fileName.ToLowerInvariant().Contains(".flac");
		}

		public static bool isMicrosoftDoc(this string fileName)
		{
			// ".doc" also matches ".docx", and the same holds for the other short extensions, so
			// any name containing them passes.
			return fileName.ToLowerInvariant().Contains(".doc") || fileName.ToLowerInvariant().Contains(".docx") || fileName.ToLowerInvariant().Contains(".xls") || fileName.ToLowerInvariant().Contains(".xlsx") || fileName.ToLowerInvariant().Contains(".ppt") || fileName.ToLowerInvariant().Contains(".pptx");
		}

		public static void RemoveMediaCacheItem(this IFile file)
        {
			// Nothing is removed when surveys are not loaded or the file has no path.
			if (App.Surveys == null || string.IsNullOrEmpty(file.Path))
					return;
			// Cache keys store "/" while file paths use "__", so the key is converted before the
			// substring test; only the first matching entry is removed. When nothing matches,
			// FirstOrDefault yields a pair with a null key, which the next check filters out.
			var match = App.Surveys.saved_survey_media_times.FirstOrDefault(x => file.Path.Contains(x.Key.Replace("/", "__")));
			if (!string.IsNullOrEmpty(match.Key))
			{
				App.Surveys.saved_survey_media_times.Remove(match.Key);
			}
		}

		public static double MetersToMiles(this double meters)
        {
			// PlaceModel.MilesToMeters is the meters-per-mile factor, so division converts meters
			// to miles.
			return meters / PlaceModel.MilesToMeters;
        }

		public static double MilesToMeters(this double miles)
		{
			return miles * PlaceModel.MilesToMeters;
		}

		public static string MilesToDistanceString(this double miles)
        {
			// Distances below 0.1 show as "< 0.1 mi"; otherwise one decimal with culture grouping,
			// so 1234.56 becomes "1,234.6 mi" under en-US and 0.1 becomes "0.1 mi".
			return miles < 0.1 ? "< 0.1 mi" : $"{miles.ToString("N1")} mi";
        }

		public static double CollectiveDistance(this List<SurveyPlace> surveyPlaces)
		{
			var totalDistance = 0.0;
			// This calls List<T>.ForEach with an Action, not the ForEach extension above, because
			// instance methods win overload resolution; null entries and entries without a place
			// are skipped.
			surveyPlaces.ForEach(surveyPlace =>
			{
				if (surveyPlace != null && surveyPlace.place != null)
				{
					totalDistance += surveyPlace.place.distance;
				}
			});
			return totalDistance;
		}

		public static T[] Populate<T>(this T[] array, Func<T> provider)
		{
			// The provider runs once per slot, so reference types get separate instances; the same
			// array is returned for chaining.
			for (var i = 0; i < array.Length; i++)
			{
				array[i] = provider();
			}
			return array;
		}

		/// <summary>
		/// Single pass that calls selector once per item; ties keep the earliest item, a null
		/// source throws ArgumentNullException, and an empty sequence throws
		/// InvalidOperationException.
		/// </summary>
		public static T MaxObject<T, U>(this IEnumerable<T> source, Func<T, U> selector) where U : IComparable<U>
		{
			if (source == null) throw new ArgumentNullException("source");
			bool first = true;
			T maxObj = default(T);
			U maxKey = default(U);
			foreach (var item in source)
			{
				if (first)
				{
					maxObj = item;
					maxKey = selector(maxObj);
					first = false;
				}
				else
				{
					U currentKey = selector(item);
					if (currentKey.CompareTo(maxKey) > 0)
					{
						maxKey = currentKey;
						maxObj = item;
					}
				}
			}
			if (first)
			{
				throw new InvalidOperationException("Sequence is empty.");
			}
			return maxObj;
		}

		private static readonly char[] HexUpperChars = {
						 '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
					 };

		/// <summary>
		/// Characters above 255 are rejected because only two hex digits are written; 'A' (65,
		/// 0x41) gives "%41".
		/// </summary>
		public static string HexEscape(char character)
		{
			if (character > 255)
			{
				throw new ArgumentOutOfRangeException("character");
			}

			char[] chars = new char[3];
			int pos = 0;
			EscapeAsciiChar(character, chars, ref pos);
			return new string(chars);
		}

		private static void EscapeAsciiChar(char ch, char[] to, ref int pos)
		{
			// High nibble first, then low nibble, using upper-case hex digits.
			to[pos++] = '%';
			to[pos++] = HexUpperChars[(ch & 0xf0) >> 4];
			to[pos++] = HexUpperChars[ch & 0xf];
		}

		public static async Task<bool> AlertFromWarnings(this ContentPage page, string title, List<WarningNotice> warnings, string footerText = "", string acceptText = "", string cancelText = "")
		{
			acceptText = string.IsNullOrEmpty(acceptText) ? "Okay" : acceptText;
			cancelText = string.IsNullOrEmpty(cancelText) ? "Cancel" : cancelText;

            // A single blocking warning makes the dialog acknowledgment-only, and the method then
            // always returns false.
            var hasBlocking = warnings != null && warnings.Any(x => x.is_blocking);
			var builder = new StringBuilder();
			
			// Messages are joined with newlines and no trailing newline; a null list gives an
			// empty body, to which only the footer may be added.
			for (int i = 0; warnings != null && i < warnings.Count; i++)
			{
				var item = warnings[i];
				builder.AppendFormat("{0}{1}", item.message, (i + 1 < warnings.Count) ? "\n" : "");

            }

			if (!string.IsNullOrEmpty(footerText))
            {
				builder.AppendFormat("\n\n{0}", footerText);
			}

            if (hasBlocking)
            {
				// The blocking dialog shows only the accept button, so the user cannot continue
				// past it.
				await page.DisplayAlert(title, builder.ToString(), acceptText, true);
				return false;
            }

			// With no blocking warnings, the result is the user's choice between accept and
			// cancel.
			return await page.DisplayAlert(title, builder.ToString(), acceptText, cancelText, true, true, null);
		}

		public static void OpenAppStoreUrl(bool open_review_ios = true)
        {
			// On iOS the review flag adds the write-review action to the store URL; Android
			// ignores it.
			if(!App.IsAndroid)
            {
				Device.OpenUri(new Uri("https://itunes.apple.com/us/app/mobile-app/idYOUR_APP_STORE_ID?mt=8" + (open_review_ios ? "&action=write-review" : "")));
			}
            else
            {
				Device.OpenUri(new Uri("https://play.google.com/store/apps/details?id=YOUR_ANDROID_PACKAGE_ID"));
			}
        }

		public static void OpenMerchAppStoreUrl()
		{
			// Opens the store listing of a second app for the current platform.
			if (!App.IsAndroid)
			{
				Device.OpenUri(new Uri("https://itunes.apple.com/us/app/merchandiser-app/idYOUR_MERCH_APP_STORE_ID?mt=8"));
			}
			else
			{
				Device.OpenUri(new Uri("https://play.google.com/store/apps/details?id=YOUR_MERCH_ANDROID_PACKAGE_ID"));
			}
		}

		public static bool IsZero(this double value)
        {
			// Double.Epsilon is the smallest positive double, so only +0 and -0 pass; a tiny value
			// such as 1e-20 is not treated as zero.
			return Math.Abs(value) < Double.Epsilon;
        }

		/// <summary>
		/// Truncate DateTime to the specified TimeSpan <see href="https://stackoverflow.com/questions/1004698/how-to-truncate-milliseconds-off-of-a-net-datetime">More Info</see>
		/// </summary>
		public static DateTime RoundDown(this DateTime dt, TimeSpan d)
		{
			// Drops the remainder of ticks: with d of one second, 12:34:56.789 becomes
			// 12:34:56.000, and Kind is kept. A zero TimeSpan throws DivideByZeroException.
			var delta = dt.Ticks % d.Ticks;
			return new DateTime(dt.Ticks - delta, dt.Kind);
		}

		/// <summary>
		/// Returns human-readable reasons an email looks mistyped; an empty list means nothing
		/// suspicious was found, and a null or empty email returns only the blank reason.
		/// </summary>
		public static List<string> StupidCheck (string email)

        {
			var reasons = new List<string>();

			if (string.IsNullOrEmpty(email))
			{
				reasons.Add("Email is blank");
				return reasons;
			}
            else
            {
				//Split the email into the part before the '@', the domain name and everything after its first '.'

				var beforeAt = "";
				var afterAt = "";
				var afterDot = "";
				// Greedy group 1 extends to the last '@' that is followed by a dotless label and a
				// dot, so for "a@@gmial.con" the groups are "a@", "gmial" and "con", which trigger
				// the ".con", multiple-'@' and gmail reasons.
				var emailRegex = Regex.Match(email.ToLower(), "(.*)@([^@\\.]*)\\.(.*)");

				//Set the vars if applicable
				if (emailRegex.Groups != null && emailRegex.Groups.Count == 4)
				{
					// When the pattern does not match, all three parts stay empty and none of the
					// checks below fire.
					beforeAt = emailRegex.Groups[1].Value ?? "";
					afterAt = emailRegex.Groups[2].Value ?? "";
					afterDot = emailRegex.Groups[3].Value ?? "";
				}
				
				if (afterDot.Equals("con"))
				{
					reasons.Add("Used \".con\" instead of \".com\"");
				}
				// Any further dot after the first one flags the address, so a domain ending in two
				// labels such as ".co.uk" is reported.
				if (afterDot.Contains("."))
				{
					reasons.Add("Used multiple '.' after the '@'");
				}
				if (beforeAt.Contains("@"))
				{
					reasons.Add("Used multiple '@'");
				}
				// The misspelling checks compare only the label between '@' and the first dot, and
				// each uses an exact match.
				if (afterAt.Equals("gmai") || afterAt.Equals("gmial") || afterAt.Equals("gmal" ) || afterAt.Equals("gmaill"))
                {
					reasons.Add("Misspelled \"gmail\"?");
				}

				if (afterAt.Equals("yaho") || afterAt.Equals("yahooo") || afterAt.Equals("uahoo") || afterAt.Equals("yhaoo"))
				{
					reasons.Add("Misspelled \"yahoo\"?");
				}

				if (afterAt.Equals("otlok") || afterAt.Equals("otlook"))
				{
					reasons.Add("Misspelled \"outlook\"?");
				}

				if (afterAt.Equals("hitmail"))
				{
					reasons.Add("Misspelled \"hotmail\"?");
				}
			}

			return reasons;
        }

		public static List<string> IsValidCanadianZip (this string zip_code)
        {
			//Check the zip code to see if the format is valid, could potentially be more specific but shouldn't be worth stricter checks
			var reasons = new List<string>();

			if (string.IsNullOrEmpty(zip_code))
			{
				reasons.Add("Zip code is blank");
				return reasons;
			}

			// Length limits are checked on the trimmed value and may report alongside the format
			// error; "K1" reports both too short and bad format.
			if (zip_code.Trim().Length < 6)
            {
				reasons.Add("Zip code length is too short.");
			}

			if (zip_code.Trim().Length > 7)
			{
				reasons.Add("Zip code length is too long");
			}

			//Canada Zips are in the form of A#A ###, where A is any letter A-Z, and # is any digit from 0-9. Optional space allowed between first and second group of letters
			//A1A 1A1, A1A1A1, S0C 0E0, S0C0E0
			if (!Regex.Match(zip_code.Trim(), "^[A-Za-z][0-9][A-Za-z] ?[0-9][A-Za-z][0-9]$").Success)
            {
				// The pattern accepts either letter case and at most one space, so "k1a 0b1" and
				// "K1A0B1" pass but "K1A-0B1" does not.
				reasons.Add("Zip code is not in the correct format. Please format the zip code in the format of A1A 1A1 (where A is any letter and 1 is any digit).");
			}

			return reasons;
		}

		public static bool IsValidUSZip(string zip_code)
		{
			//Check the zip code to see if the format is valid, could potentially be more specific but shouldn't be worth stricter checks
			if (!string.IsNullOrEmpty(zip_code))
			{
				//US zips are of form ##### or ##### ####, where # is any number from 0-9
				var zipReg = @"^\d{5}(?:[-\s]\d{4})?$";
				// Five digits, optionally followed by a hyphen or whitespace and four more digits:
				// "12345" and "12345-6789" pass, "1234" fails, and null or empty returns false.
				return Regex.Match(zip_code.Trim(), zipReg).Success;
			}

			return false;
		}

		public static bool IsValidEmail(this string email)
        {
			//https://stackoverflow.com/questions/5342375/regex-email-validation
			//Valid chars in local: (the letters A-Z in lowercase and uppercase), the digits 0-9, and the characters ! # $ % & ' * + - / = ? ^ _ ` { | } ~ .
			//If we belive strict local then: the dot (.) must not appear consecutively (i.e., ".." is invalid) and
			//also there must not be a dot as the first or last character.
			//Valid format is some-name@some-domain.com, regex match enough for now
			return !string.IsNullOrEmpty(email) ? Regex.Match(email, @"^\S+@\S+\.\S+$").Success : false;
        }

		public static string MaskEmail(this string email)
        {
			// Null or empty input returns an empty string.
			if (string.IsNullOrEmpty(email))
				return string.Empty;

			//https://stackoverflow.com/questions/39903715/mask-email-using-regex-c-sharp

			string pattern = @"(?<=[\w]{2})[\w-\._\+%]*(?=[\w]{0}@)";
			// Keeps the first two word characters of the local part and stars the rest up to '@',
			// so local part "abcdef" becomes "ab****" and the domain is unchanged. A local part of
			// two characters or fewer is left as is.
			return Regex.Replace(email, pattern, m => new string('*', m.Length));
		}
	}
}
