/*
 * Finds the media that surveys refer to, caches it on the device, and points the surveys at the
 * local copies. SaveSurveyMedia runs in the background, guarded by App.MediaDownloadInProgress,
 * and splits surveys into those with assigned places and the rest. For each group a DownloadCache
 * gathers URLs per survey id from description HTML (through ExtractMediaUrls) and from unsaved
 * attachments. Download then fetches them through LocalDownload into MediaFolder, and
 * ApplyDownloadCache merges modified times into App.Surveys and rewrites the matching URLs to
 * local paths. Download must run before ApplyDownloadCache, whose lookups read the results it
 * records. Finally the surveys are saved and a size summary is tracked.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using HtmlAgilityPack;
using System.Linq;
using System.Text.RegularExpressions;
using static talraRel.Utilities;
using System.Net;
using PCLStorage;

namespace talraRel
{
    public static class HtmlCacheUtilities
    {
        public const string MEDIA_FOLDER = "MediaFolder";
        public const string S3_BUCKET = "https://s3.amazonaws.com/seltalorbucket/";

		/// <summary>
		/// Shared document that ExtractMediaUrls reloads on each call through GetHtmlDoc, so its
		/// contents only reflect the most recent HTML passed in.
		/// </summary>
		private static HtmlDocument htmlDoc = new HtmlDocument();

        /// <summary>
        /// Returns a thread-pool task; awaiting it waits for both download passes, the save and the
        /// tracking event. Nothing is done when surveys is null or when App.MediaDownloadInProgress
        /// is already set.
        /// </summary>
        public static Task SaveSurveyMedia(this SurveyListModel surveys)
        {
            return Task.Run(async () =>
            {
                if (App.MediaDownloadInProgress || surveys == null)
                    return;

                // Set before the first await inside the task, and cleared only at its very end.
                App.MediaDownloadInProgress = true;

                var saveStart = DateTime.UtcNow;

                DownloadCache downloadCache = null;
                using (new TimeTrackingHelper((long time)=> { App.GAHelper?.TrackTiming("GetSurveys", time, "Save", "SurveyMedia");}, "API.GetSurveys.Http.SaveSurveyMedia"))
                {

                    try
                    {
                        var mobileSurveys = Utilities.Clone(surveys);
                        var unassignedSurveys = Utilities.Clone(surveys);

                        // Surveys with assigned places form the first group; Except, using
                        // SurveyModel's equality, puts every other survey in the second.
                        mobileSurveys.surveys = new System.Collections.ObjectModel.ObservableCollection<SurveyModel>(surveys.surveys.Where(x => x.assigned_places.HasItems()));
                        unassignedSurveys.surveys = new System.Collections.ObjectModel.ObservableCollection<SurveyModel>(surveys.surveys.Except(mobileSurveys.surveys));

                        // Each cache reads URLs from its group's clone but applies the results to
                        // App.Surveys, matching surveys by _id, so the group with assigned places
                        // is downloaded and rewritten first.
                        downloadCache = new DownloadCache(mobileSurveys);
                        await downloadCache.Download();
                        downloadCache.ApplyDownloadCache(App.Surveys);

                        // Because downloadCache is reassigned, the summary read after this block
                        // describes only the last cache created; it stays null if the first
                        // constructor throws.
                        downloadCache = new DownloadCache(unassignedSurveys);
                        await downloadCache.Download();
                        downloadCache.ApplyDownloadCache(App.Surveys);
                    }
                    catch (Exception e)
                    {
                        // A failure in either pass is recorded as a warning and swallowed, so the
                        // save, the tracking event and the reset of the flag below still run.
                        TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.WARNING);
                        Log.Write($"HtmlCacheUtilities.SaveSurveyMedia()-> Exception: {e.ToString()}");
                    }
                }
                
                if (App.Surveys != null)
                {
                    // Saved even after a failure, which keeps whatever URL rewrites and merged
                    // media times the completed passes applied.
                    await App.Surveys.Save(true, false, null, "html_save_cache");
                }

                var resultDescriptions = downloadCache?.result_descriptions ?? new Dictionary<string, string>();

			    var saveEvent = new Dictionary<string, string> { };

                // At most 20 survey summaries go into the event, in the dictionary's enumeration
                // order.
                foreach (var item in resultDescriptions.Take(20))
                {
                    saveEvent.Add(item.Key, item.Value);
                }

                TrackingHelper.TrackEvent("save_survey_media_download", saveEvent);

                App.MediaDownloadInProgress = false;
            });
        }

		/// <summary>
		/// Collects remote media URLs from the src of every img element, then of every source
		/// element, trimmed and without duplicates. Empty src values, file: URLs, iOS MediaFolder
		/// paths and bracketed failure text such as " [failed] " are skipped, since none of them
		/// points to anything to download.
		/// </summary>
		public static List<string> ExtractMediaUrls(string htmlText)
		{
			htmlText = UI.FormatAsHtml(htmlText, false);
			var doc = GetHtmlDoc();
			doc.LoadHtml(htmlText);

			var imgNodes = doc.DocumentNode.Descendants("img").ToList();
			var sourceNodes = doc.DocumentNode.Descendants("source").ToList();

			List<string> imageUrls = new List<string>();
			foreach (var imgNode in imgNodes)
			{
				var srcUrl = imgNode.GetAttributeValue("src", "");
                if (string.IsNullOrEmpty(srcUrl))
                    continue;
                // StartsWith is tested on the trimmed value, so a leading space does not hide a
                // file: URL; the duplicate check also compares trimmed values.
                if (!srcUrl.Trim().StartsWith("file:") && !IsLocalRelativePath(srcUrl) && !IsFailedShim(srcUrl) && !imageUrls.Contains(srcUrl.Trim()))
                {
					imageUrls.Add(srcUrl.Trim());
				}
			}
			foreach (var sourceNode in sourceNodes)
			{
				var srcUrl = sourceNode.GetAttributeValue("src", "");
                if (string.IsNullOrEmpty(srcUrl))
                    continue;
                if (!srcUrl.Trim().StartsWith("file:") && !IsLocalRelativePath(srcUrl) && !IsFailedShim(srcUrl) && !imageUrls.Contains(srcUrl.Trim()))
                {
					imageUrls.Add(srcUrl.Trim());
				}
			}

			return imageUrls;
		}

		/// <summary>
		/// Opposite filter to ExtractMediaUrls: it keeps only file: URLs and iOS MediaFolder paths,
		/// which is media already saved on the device. The caller's HtmlDocument is loaded with the
		/// formatted HTML and is left holding it.
		/// </summary>
		public static List<string> ExtractSavedMediaPaths(this string htmlText, HtmlDocument doc)
		{
			htmlText = UI.FormatAsHtml(htmlText, false);
			doc.LoadHtml(htmlText);

			var imgNodes = doc.DocumentNode.Descendants("img").ToList();
			var sourceNodes = doc.DocumentNode.Descendants("source").ToList();

			List<string> imageUrls = new List<string>();
			foreach (var imgNode in imgNodes)
			{
				var srcUrl = imgNode.GetAttributeValue("src", "");
                if (string.IsNullOrEmpty(srcUrl))
                    continue;
				if ((srcUrl.Trim().StartsWith("file:") || IsLocalRelativePath(srcUrl)) && !imageUrls.Contains(srcUrl.Trim()))
				{
					imageUrls.Add(srcUrl.Trim());
				}
			}
			foreach (var sourceNode in sourceNodes)
			{
				var srcUrl = sourceNode.GetAttributeValue("src", "");
                if(string.IsNullOrEmpty(srcUrl))
                    continue;
                if ((srcUrl.Trim().StartsWith("file:") || IsLocalRelativePath(srcUrl)) && !imageUrls.Contains(srcUrl.Trim()))
				{
					imageUrls.Add(srcUrl.Trim());
				}
			}

			return imageUrls;
		}

		/// <summary>
		/// Downloads one URL into destinationFolder. It always returns a result whose download_url
		/// is the URL given, which callers use to map results back. Blank arguments, URLs not in
		/// the s3.amazonaws.com path form, and an empty bucket, key or file name all end with
		/// NotFound instead of an exception.
		/// </summary>
		private static async Task<S3Utilities.DownloadResult> LocalDownload(string url, string destinationFolder, DateTime modifiedSince)
		{
			S3Utilities.DownloadResult result = new S3Utilities.DownloadResult();
			result.download_url = url;

            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(destinationFolder))
            {
                var exception = new FormatException(string.IsNullOrWhiteSpace(url) ? "Provided download url is invalid" : "Provided destination path is invalid");
                TrackingHelper.TrackHandledException(exception,
                    new Dictionary<string, string>
                    {
                        { "url", url },
                        { "destination", destinationFolder }
                    },
                    TrackingHelper.ExceptionSeverity.WARNING);
                result.status_code = HttpStatusCode.NotFound;
                return result;
            }

			// Find a unique file name in the local file system.
			string localFileName = url.Replace("/", "__");
			// The local name is the URL with every / replaced by __ and any query removed. For
			// example, a URL ending /img/a.png?v=2 gives a name ending __img__a.png, so different
			// keys get different names.
			localFileName = localFileName.IndexOf('?') == -1 ? localFileName : localFileName.Substring(0, localFileName.IndexOf('?'));
			// Encoded carriage returns and line feeds are removed before matching; group 1 is the
			// bucket and group 2 the object key.
			GroupCollection s3UrlGroups = Regex.Match(url.Replace("&#13;", "").Replace("&#10;", ""), @"^https?://s3\.amazonaws\.com\/([^/]+)/(.+)$")?.Groups;
			if (s3UrlGroups != null && s3UrlGroups.Count == 3)
            {
                var bucketName = s3UrlGroups[1].Value;
                var path = s3UrlGroups[2].Value;
                // The query string is dropped from the key too, so img/a.png?v=2 is requested as
                // img/a.png.
                path = path == null || path.Length == 0 || path.IndexOf('?') == -1 ? path : path.Substring(0, path.IndexOf('?'));

                var idErrorMsg = String.Empty;
                if(string.IsNullOrWhiteSpace(path))
                    idErrorMsg = "Path is empty.";
                else if (string.IsNullOrWhiteSpace(localFileName))
                    idErrorMsg = "Local file name is empty.";
                else if (string.IsNullOrWhiteSpace(bucketName))
                    idErrorMsg = "Bucket is empty.";

                // Any of the three empty checks sets a message, which is tracked together with the
                // three values before giving up.
                if (Utilities.IsValid(idErrorMsg))
                {
                    TrackingHelper.TrackHandledException(new FormatException(idErrorMsg),
                        new Dictionary<string, string>
                        {
                            { "path", path },
                            { "localFileName", localFileName },
                            { "bucket", bucketName }
                        },
                        TrackingHelper.ExceptionSeverity.WARNING);
                    result.status_code = HttpStatusCode.NotFound;
                    return result;
                }

				result = await S3Utilities.Download(path, localFileName, modifiedSince, bucketName, destinationFolder);
                // Restored because the returned result is built by S3Utilities. ApplyDownloadCache
                // finds results by comparing this field with the original URL, query included.
                result.download_url = url;
            }
            else
            {
                result.status_code = HttpStatusCode.NotFound;
                return result;
            }

            return result;
        }

		private static async Task<string> DownloadAndRename(List<string> urls, string description, SurveyListModel surveys, List<S3Utilities.DownloadResult> results)
		{
			var folder = FileSystem.Current.LocalStorage;
            folder = await folder.CreateFolderAsync(MEDIA_FOLDER, CreationCollisionOption.OpenIfExists);

            foreach (string url in urls)
            {
                // Find a unique file name in the local file system.
                string localFileName = url.Replace("/", "__");
                localFileName = (localFileName.IndexOf('?') == -1 ? localFileName : localFileName.Substring(0, localFileName.IndexOf('?')));

                // Without a stored time the default DateTime is passed, and the checks below also
                // treat that value as no time.
                DateTime modifiedSince = default(DateTime);
                if (surveys != null && surveys.saved_survey_media_times.ContainsKey(url))
                {
                    modifiedSince = surveys.saved_survey_media_times[url];
                }

                GroupCollection s3UrlGroups = Regex.Match(url, @"^https?://s3\.amazonaws\.com\/([^/]+)/(.+)$").Groups;
                if (s3UrlGroups.Count == 3)
                {
					var bucketName = s3UrlGroups[1].Value;
					var path = s3UrlGroups[2].Value;
					path = !(path != null && path.IndexOf('?') != -1 && path.Length > 0) ? path : path.Substring(0, path.IndexOf('?'));

					var result = await S3Utilities.Download(path, localFileName, modifiedSince, bucketName, folder.Path);
                    if (results != null)
                    {
                        results.Add(result);
                    }

                    if (result.is_ok)
                    {
                        // A successful download updates the stored time only when it reports one;
                        // a not-modified result still leads to the rewrite below.
                        if (result.modified_since != default(DateTime) && surveys != null)
                        {
                            surveys.saved_survey_media_times[url] = result.modified_since;
                        }
                    }
                    if (result.is_ok || result.is_not_modified)
                    {
                        description = description.Replace(url, "file://" + folder.Path + "/" + localFileName);
                    }
                }
            }
            return description;
        }

        /// <summary>
        /// Creates the shared document again only if the field is null.
        /// </summary>
        private static HtmlDocument GetHtmlDoc()
        {
            htmlDoc = htmlDoc ?? new HtmlDocument();
            return htmlDoc;
        }

        /// <summary>
        /// Holds the state for one batch of surveys, filled by the constructor and by Download,
        /// then read by ApplyDownloadCache and result_descriptions.
        /// </summary>
        public class DownloadCache
		{
			/// <summary>
			/// Survey _id mapped to that survey's distinct media URLs.
			/// </summary>
			private Dictionary<string, List<string>> surveyDownloadCache { get; set; }
			/// <summary>
			/// Working copy of the list's media times; Download updates it and ApplyDownloadCache
			/// merges it back.
			/// </summary>
			private Dictionary<string, DateTime> savedSurveyMediaTimes { get; set; }
			/// <summary>
			/// Per survey _id, pairs of download_url and result, filled by Download.
			/// </summary>
			private Dictionary<string, List<Tuple<string,S3Utilities.DownloadResult>>> downloadResults { get; set; }
			/// <summary>
			/// URLs that came from attachments. IsAttachment uses them to choose between updating
			/// an attachment and rewriting description HTML.
			/// </summary>
			private List<string> attachmentDownloads { get; set; }
            private IFolder mediaFolder { get; set; }

            public DownloadCache(SurveyListModel surveyList)
			{
				SetDownloadCache(surveyList);
			}

			/// <summary>
			/// Resets all state and gathers URLs for each non-null survey from its description,
			/// each question description and the attachments not yet saved locally. The times are
			/// copied, so downloads leave the list's own dictionary unchanged until
			/// ApplyDownloadCache. A survey whose _id repeats replaces the earlier entry.
			/// </summary>
			public void SetDownloadCache(SurveyListModel surveyList)
			{
				surveyDownloadCache = new Dictionary<string, List<string>>();
				downloadResults = new Dictionary<string, List<Tuple<string,S3Utilities.DownloadResult>>>();
				attachmentDownloads = new List<string>();

				if (surveyList.saved_survey_media_times != null)
				{
					savedSurveyMediaTimes = new Dictionary<string, DateTime>(surveyList.saved_survey_media_times);
				}
				else
				{
					savedSurveyMediaTimes = new Dictionary<string, DateTime>();
				}

				foreach (var survey in surveyList.surveys.AsNotNull())
				{
					if (survey != null)
					{
						var mediaUrls = new List<string>();
						if (Utilities.IsValid(survey.description))
						{
							mediaUrls.AddRange(HtmlCacheUtilities.ExtractMediaUrls(survey.description).Where(x => Utilities.IsValid(x)));
						}
						foreach (var question in survey.all_questions)
						{
							if (Utilities.IsValid(question.description))
							{
								mediaUrls.AddRange(HtmlCacheUtilities.ExtractMediaUrls(question.description).Where(x => Utilities.IsValid(x)));
							}
						}

						var attachmentUrls = survey.attachments.AsNotNull().Where(x => x != null && Utilities.IsValid(x.url) && !x.is_saved_locally).Select(x => x.url);
						mediaUrls.AddRange(attachmentUrls);
						attachmentDownloads.AddRange(attachmentUrls);

						// Distinct removes a URL that appears in several places of one survey. The
						// same URL in two surveys is still listed, and downloaded, once for each
						// survey.
						surveyDownloadCache[survey._id] = mediaUrls.Distinct().ToList();
					}
				}
			}

			public void ApplyDownloadCache(SurveyListModel surveyList)
			{
				if (surveyList == null)
					return;

				var mergedTimes = surveyList.saved_survey_media_times != null ? new Dictionary<string, DateTime>(surveyList.saved_survey_media_times) : new Dictionary<string, DateTime>();
				// Keeps the later time for each URL: with 10:00 stored in the list and 11:00 here,
				// 11:00 wins; with 12:00 stored, 12:00 stays.
				foreach (var time in savedSurveyMediaTimes)
				{
					if (!mergedTimes.ContainsKey(time.Key) || mergedTimes[time.Key] < time.Value)
						mergedTimes[time.Key] = time.Value;
				}
				// The merge happens before the early return below, so times are kept even when
				// there are no surveys to rewrite.
				surveyList.saved_survey_media_times = mergedTimes;

				if (!surveyList.surveys.HasItems() || !surveyDownloadCache.HasItems())
					return;

				var surveys = surveyList.surveys;
				foreach (var surveyCache in surveyDownloadCache)
				{
					var survey = surveys.FirstOrDefault(x => x != null && x._id == surveyCache.Key);
					if (survey != null && surveyCache.Value.HasItems())
					{
						foreach (var url in surveyCache.Value)
						{
							if (downloadResults.ContainsKey(survey._id) && downloadResults[survey._id].HasItems() && downloadResults[survey._id].Any(x => x.Item1 == url))
							{
								// When a URL has several results, the first one recorded decides.
								var result = downloadResults[survey._id].FirstOrDefault(x => x.Item1 == url).Item2;
								if (result != null)
								{
									if (result.is_ok || result.is_not_modified)
									{
										// A URL that is both an attachment and embedded in HTML is
										// handled only as an attachment, so the HTML keeps the
										// remote URL.
										if (IsAttachment(url))
										{
											var attachment = survey.attachments.AsNotNull().FirstOrDefault(x => x != null && x.url == url);
											if (attachment != null)
											{
												attachment.local_url = App.IsIos ? GetLocalRelativePath(url, false) : GetLocalPath(url);
												attachment.is_saved_locally = true;
											}
										}
										else
										{
											if (Utilities.IsValid(survey.description) && survey.description.Contains(url))
											{
												survey.description = survey.description.Replace(url, App.IsIos ? GetLocalRelativePath(url, true) : GetLocalPath(url));							
											}
											foreach (var question in survey.all_questions)
											{
												if (Utilities.IsValid(question.description) && question.description.Contains(url))
												{
													question.description = question.description.Replace(url, App.IsIos ? GetLocalRelativePath(url, true) : GetLocalPath(url));
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			/// <summary>
			/// Downloads every cached URL, survey by survey. Within a survey up to five
			/// LocalDownload calls run at once: WaitAsync holds the loop once five are in flight,
			/// and each task releases its slot in finally, even on error. Task.WhenAll waits for
			/// the whole survey before the next one starts and rethrows any download exception to
			/// the caller.
			/// </summary>
			public async Task Download()
			{
				// The media folder is opened or created once, then reused by later calls and by
				// the local path helpers.
				if(mediaFolder == null)
					mediaFolder = await FileSystem.Current.LocalStorage.CreateFolderAsync(MEDIA_FOLDER, CreationCollisionOption.OpenIfExists);

				if (mediaFolder == null)
					return;

				var saveStart = DateTime.UtcNow;

				int surveyCount = 0;
				using (SemaphoreSlim throttler = new SemaphoreSlim(5))
				{
					foreach (var surveyCache in surveyDownloadCache)
					{
						surveyCount++;

						if (surveyCache.Value.HasItems())
						{
							var tasks = new List<Task<S3Utilities.DownloadResult>>();

							int fileCount = 0;
							foreach (var url in surveyCache.Value)
							{
								fileCount++;

                                await throttler.WaitAsync();

                                var modifiedSince = default(DateTime);
                                if (savedSurveyMediaTimes != null && savedSurveyMediaTimes.ContainsKey(url))
                                {
                                    modifiedSince = savedSurveyMediaTimes[url];
                                }
                                tasks.Add(Task.Run(async () =>
                                {
                                    var innerResult = new S3Utilities.DownloadResult();
                                    try
                                    {
										// url and modifiedSince are per-iteration locals, so each
										// task captures its own values.
										innerResult = await HtmlCacheUtilities.LocalDownload(url, GetLocalFolder(url), modifiedSince);
                                    }
                                    finally
                                    {
                                        throttler.Release();
                                    }
                                    return innerResult;
                                }));
							}

							var downloadedResults = await Task.WhenAll(tasks);
							// Results are recorded after WhenAll on the loop's own flow, so the
							// dictionaries are not written from the concurrent tasks; each result
							// is stored under the survey _id with its download_url.
							foreach (var result in downloadedResults)
							{
                                if (!downloadResults.ContainsKey(surveyCache.Key))
                                {
                                    downloadResults[surveyCache.Key] = new List<Tuple<string,S3Utilities.DownloadResult>>();
                                }

                                downloadResults[surveyCache.Key].Add(new Tuple<string, S3Utilities.DownloadResult>(result.download_url, result));
                                if (result.is_ok)
                                {
                                    if (result.modified_since != default(DateTime) && savedSurveyMediaTimes != null)
                                    {
                                        savedSurveyMediaTimes[result.download_url] = result.modified_since;
                                    }
                                }
							}
						}
					}
				}
			}

			/// <summary>
			/// The url argument is not used. The media folder path is returned once Download has
			/// opened it, otherwise the local storage root.
			/// </summary>
			private string GetLocalFolder(string url)
			{
				string localFolder = FileSystem.Current.LocalStorage.Path;
				if (mediaFolder != null)
				{
					localFolder = mediaFolder.Path;
				}
				return localFolder;
			}

			private string GetLocalPath(string url)
			{
				string localFileName = url.Replace("/", "__");
				localFileName = localFileName.IndexOf('?') != -1 ? localFileName.Substring(0, localFileName.IndexOf('?')) : localFileName;

				return "file://" + GetLocalFolder(url) + "/" + localFileName;
			}

			/// <summary>
			/// Used on iOS: /MediaFolder/ plus the name, with a leading dot when
			/// includeRelativePrefix is set, e.g. ./MediaFolder/...__img__a.png in description
			/// HTML.
			/// </summary>
			private string GetLocalRelativePath(string url, bool includeRelativePrefix)
			{
				string separator = "";
				if (includeRelativePrefix)
					separator += ".";

				string localFileName = url.Replace("/", "__");
				localFileName = localFileName.IndexOf('?') != -1 ? localFileName.Substring(0, localFileName.IndexOf('?')) : localFileName;

				return separator + "/" + MEDIA_FOLDER + "/" + localFileName;
			}

			private bool IsExternal(string url)
			{
				return App.IsAndroid && IsAttachment(url);
			}

			private bool IsAttachment(string url)
			{
				return attachmentDownloads.HasItems() && attachmentDownloads.Contains(url);
			}
			
			/// <summary>
			/// Summarises each survey's results as decimal megabytes and a result count. For
			/// example, 2,500,000 bytes over 3 results gives "2.50MB (3 files)", using the current
			/// culture's decimal separator. Missing results add 0 bytes.
			/// </summary>
			public Dictionary<string, string> result_descriptions
			{
				get
				{
					Dictionary<string, string> resultDescriptions = new Dictionary<string, string>();
					if (downloadResults == null)
					{
						return resultDescriptions;
					}
					foreach (var result in downloadResults)
					{
						if (result.Value != null)
						{
							var downloads = result.Value;
							int fileCount = downloads.Count;
							var bytes = downloads.Sum(x => x?.Item2?.bytes ?? 0);
							var megaBytes = bytes == 0 ? 0d : (bytes / 1000000d);
							resultDescriptions.Add(result.Key, $"{megaBytes.ToString("0.00")}MB ({fileCount} files)");
						}
					}
					return resultDescriptions;
				}
			}
        }

        /// <summary>
        /// Downloads one key from a fixed bucket with no modified-since time and an empty
        /// destination folder. The file is saved under the key itself unless local_file is given,
        /// and only whether the result is ok is returned.
        /// </summary>
        public static async Task<bool> FetchS3File(string remote_file, string local_file = null)
        {
            if (string.IsNullOrEmpty(local_file))
            {
                local_file = remote_file;
            }

            var result = await S3Utilities.Download(remote_file, local_file, default(DateTime), "seltalorbucket", "");

            return result.is_ok;
        }

        /// <summary>
        /// Determines whether a specified URL points to a media folder in the local file system
        /// </summary>
        /// <param name="url">The URL that may or may not point to a media folder</param>
        /// <returns>Whether the URL points to a media folder</returns>
        private static bool IsLocalRelativePath(string url)
        {
            // True only on iOS, for paths that start with /MediaFolder/ or ./MediaFolder/ after
            // trimming; on other platforms such paths count as remote.
            url = url.Trim();
            return App.IsIos && url != null && Regex.IsMatch(url.Trim(), @"^\.?/" + MEDIA_FOLDER + @"/.*");
        }

        /// <summary>
        /// Determines whether a specified URL is an error message left over from a failed download
        /// </summary>
        /// <param name="url">The URL that may or may not represent an error message</param>
        /// <returns>Whether the URL represents an error message</returns>
        private static bool IsFailedShim(string url)
        {
            // True when the whole value, ignoring outer whitespace, is enclosed in square
            // brackets, e.g. " [failed] ".
            return url != null && Regex.IsMatch(url, @"^\s*\[.*\]\s*$");
        }
    }
}
