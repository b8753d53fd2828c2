/*
 * Moves local files and JSON-serialized objects into an S3 bucket, fetches objects back, and
 * drives the full upload of survey responses and their media. Upload, UploadObject and Download
 * are the primitives; the higher-level methods build keys of the form userId/timestamp/name and
 * call them, usually inside a Polly policy. UploadResponses runs in phases on the thread pool: it
 * posts or puts each response's data, saves App.Responses, uploads media with progress aggregated
 * across files, then reconciles App.Responses, notifies the server and raises the static events.
 * ForceUploadResponses keeps one running task in UploadRequestedAssignmentsTask and remembers
 * successful assignment ids in RecentForceUploads so repeated requests skip them. The extension
 * methods classify local files by name substrings and estimate upload timeouts from byte counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Newtonsoft.Json;
using PCLStorage;
using Polly;
using System.Net;
using Survey.Helper;
using talraRel.Controls;
using Survey.TransitionLogic;
using Xamarin.Forms;
using Microsoft.AppCenter.Analytics;
using System.Collections.Concurrent;

namespace talraRel
{
    /// <summary>
    /// All state shared between calls is static: the events, UploadRequestedAssignmentsTask and
    /// RecentForceUploads, so every caller in the process sees the same values.
    /// </summary>
    public static class S3Utilities
    {
        /// <summary>
        /// Thirty seconds. It is the lower bound for media timeouts in UploadResponses, the result
        /// of GetTimeout for a zero size, and the timeout for log uploads.
        /// </summary>
        public const Int32 defaultMediaTimeoutMs = 30000;
        /// <summary>
        /// Count of NOT_UPLOADED file results that UploadResponses tolerates with no UPLOADED
        /// result in between. The counter is not reset per response, so failures can add up across
        /// responses in one call.
        /// </summary>
        public const Int32 maxConsecutiveFailureCount = 3;

        private const string _AccessKeyID = "YOUR_AWS_ACCESS_KEY_ID"; //AWS S3: from the Security Credentials page
        private const string _SecretAccessKey = "YOUR_AWS_SECRET_ACCESS_KEY";
        /// <summary>
        /// Default bucket for every put; only Download can target another bucket, through its
        /// bucket argument. Every client here is built against RegionEndpoint.USEast1.
        /// </summary>
        private const string _Bucket = "seltalorbucket";

        /// <summary>
        /// Outcome of Download. A fresh instance has status_code 0, so is_ok and is_not_modified
        /// are both false and result_string reads "Error: 0".
        /// </summary>
        public class DownloadResult
        {
            public HttpStatusCode status_code { get; set; }
            /// <summary>
            /// Holds the LastModified value reported by the response, not the modifiedSince
            /// argument of the request.
            /// </summary>
            public DateTime modified_since { get; set; }
            public long bytes { get; set; }
            public bool is_ok => status_code == HttpStatusCode.OK;
            public bool is_not_modified => status_code == HttpStatusCode.NotModified;
            public string download_url { get; set; }
            /// <summary>
            /// Derived text kept out of JSON. For example, status 404 yields "Error: NotFound", 200
            /// yields "Succeeded" and 304 yields "No Update Needed".
            /// </summary>
            [JsonIgnore] public string result_string => is_ok ? "Succeeded" : is_not_modified ? "No Update Needed" : $"Error: {status_code.ToString()}";
        }

        /// <summary>
        /// Puts one file from LocalStorage into the bucket as a public-read object and returns its
        /// status instead of throwing. NOT_FOUND means the name was missing locally. NOT_UPLOADED
        /// plus exception text means the put failed or timed out. UPLOADED comes with remote_url. A
        /// timeoutMs of 0 means no timeout; progressListener receives the SDK's cumulative transfer
        /// events.
        /// </summary>
        public static async Task<API.FileUploadResult> Upload(string sourceName, string destName = null, Action<object, StreamTransferProgressArgs> progressListener = null, Int32 timeoutMs = 0)
        {
            // With no destName, the object key is the local name unchanged.
            if (destName == null) destName = sourceName;

            var result = new API.FileUploadResult
            {
                file = sourceName,
                status = API.FileUploadStatus.NOT_UPLOADED
            };

            IFile sourceFile = null;

            try
            {
                IFolder folder = FileSystem.Current.LocalStorage;
                ExistenceCheckResult exists = await folder.CheckExistsAsync(sourceName);
                // The status is set before throwing, so the catch below keeps NOT_FOUND rather
                // than NOT_UPLOADED; callers such as UploadAll rely on the two being different.
                if (exists.Equals(ExistenceCheckResult.NotFound))
                {
                    result.status = API.FileUploadStatus.NOT_FOUND;
                    throw new System.IO.FileNotFoundException("File not found during Upload call", sourceName);
                }

                sourceFile = await folder.GetFileAsync(sourceName);

                // If GetFileAsync yields null, the result stays NOT_UPLOADED with no exception
                // text.
                if (sourceFile != null)
                {
                    // A new client is created per call; nothing is cached between uploads.
                    var amazonS3Client = new AmazonS3Client(_AccessKeyID, _SecretAccessKey, RegionEndpoint.USEast1);
                    var putRequest = new PutObjectRequest
                    {
                        BucketName = _Bucket,
                        FilePath = sourceFile.Path,
                        Key = destName,
                        CannedACL = S3CannedACL.PublicRead,
                        ContentType = ContentType(sourceName)
                    };

                    var cts = new System.Threading.CancellationTokenSource();
                    // CancelAfter makes PutObjectAsync throw once the delay passes, and that lands
                    // in the catch below as a normal failure.
                    if (timeoutMs > 0) cts.CancelAfter(timeoutMs);
                    if (progressListener != null) putRequest.StreamTransferProgress = new EventHandler<StreamTransferProgressArgs>(progressListener);

                    // Note: Ignoring provided PutObjectRequestResponse here as uploads were succeeding (huge files)
                    // but PutObjectRequestResponse HttpStatusCode wasn't 200 (OK)
                    // Instead if this operation fails for reasons other than what was avoided above it will throw an exception
                    // that will be caught below and handled appropriately
                    await amazonS3Client.PutObjectAsync(putRequest, cts.Token);

                    result.status = API.FileUploadStatus.UPLOADED;
                    // A path-style URL built from bucket and key. It is usable without signing
                    // because the object was put with PublicRead.
                    result.remote_url = $"https://s3.amazonaws.com/{_Bucket}/{destName}";
                }
            }
            catch (Exception e)
            {
                // Only the exception text is recorded; the status is left as it was at the point
                // of failure.
                result.exception = e.ToString();
            }
            finally
            {
                sourceFile = null;
            }

            return result;
        }

        /// <summary>
        /// Serializes body with Json.NET and stores the text under destName as a private object. An
        /// empty key or a null body returns immediately. The catch discards every exception, so the
        /// returned task completes normally whether or not the put succeeded, and wrapping Polly
        /// policies see no failure from it.
        /// </summary>
        public static async Task UploadObject<T>(string destName, T body = default(T), Int32 timeout = 0)
        {
            if (String.IsNullOrEmpty(destName) || body == null) return;

            try
            {
                string stringBody = JsonConvert.SerializeObject(body);
                if (!String.IsNullOrEmpty(stringBody))
                {
                    var amazonS3Client = new AmazonS3Client(_AccessKeyID, _SecretAccessKey, RegionEndpoint.USEast1);
                    var putRequest = new PutObjectRequest
                    {
                        BucketName = _Bucket,
                        Key = destName,
                        CannedACL = S3CannedACL.Private,
                        ContentBody = stringBody
                    };

                    var cts = new System.Threading.CancellationTokenSource();
                    // A timeout of 0 means the put is never cancelled.
                    if (timeout > 0) cts.CancelAfter(timeout);

                    await amazonS3Client.PutObjectAsync(putRequest, cts.Token);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// An unconditional get from the default bucket into LocalStorage. The default DateTime is
        /// the sentinel meaning "no modified-since condition".
        /// </summary>
        public static async Task<DownloadResult> Download(string sourceName, string destName = null)
        {
            return await Download(sourceName, destName, new DateTime(), _Bucket);
        }

        /// <summary>
        /// Fetches sourceName from bucket and writes it to destPath + "/" + destName. destPath
        /// defaults to the LocalStorage path and destName defaults to sourceName. The status,
        /// LastModified and length are copied into the result before anything is written, and the
        /// file is written only on 200 OK.
        /// </summary>
        public static async Task<DownloadResult> Download(string sourceName, string destName, DateTime modifiedSince, string bucket = _Bucket, string destPath = "")
        {
            if (string.IsNullOrEmpty(destPath)) { destPath = FileSystem.Current.LocalStorage.Path; }
            DownloadResult result = new DownloadResult();
            if (destName == null) destName = sourceName;

            try
            {
                var amazonS3Client = new AmazonS3Client(_AccessKeyID, _SecretAccessKey, RegionEndpoint.USEast1);

                GetObjectRequest request;
                // Any value other than DateTime's default adds ModifiedSinceDate, so the service
                // can answer NotModified instead of sending the body.
                if (modifiedSince != new DateTime())
                {
                    request = new GetObjectRequest()
                    {
                        BucketName = bucket,
                        Key = sourceName,
                        ModifiedSinceDate = modifiedSince,
                    };
                }
                else
                {
                    request = new GetObjectRequest()
                    {
                        BucketName = bucket,
                        Key = sourceName,
                    };
                }

                // The response is disposed when this block ends, so everything needed from it is
                // copied into result first.
                using (GetObjectResponse response = await amazonS3Client.GetObjectAsync(request))
                {
                    result.status_code = response.HttpStatusCode;
                    result.modified_since = response.LastModified;
                    result.bytes = response.ContentLength;
                    //response.HttpStatusCode == HttpStatusCode.NotModified - when file is unchanged
                    if (response.HttpStatusCode == HttpStatusCode.OK)
                    {
                        await response.WriteResponseStreamToFileAsync(destPath + "/" + destName, true, System.Threading.CancellationToken.None);
                    }
                }
                return result;
            }
            catch (AmazonServiceException ase)
            {
                // Service errors keep their HTTP status; a missing key, for example, gives 404 and
                // result_string "Error: NotFound".
                result.status_code = ase.StatusCode;
                return result;
            }
            catch (Exception)
            {
                // Any other failure returns a fresh result with status 0 and bytes 0, dropping
                // fields already copied.
                return new DownloadResult();
            }
        }

        /// <summary>
        /// Uploads every local file that passes SafeFilter and then UploadAllFilter to
        /// userId/timestamp/fileName. It needs a logged-in user, and any exception makes it return
        /// false. A NOT_FOUND result does not stop the loop; only NOT_UPLOADED ends it with false.
        /// </summary>
        public static async Task<Boolean> UploadAll(String timestamp = null, List<String> mediaSent = null)
        {
            if (App.User == null || !App.User.IsLoggedIn())
            {
                return false;
            }

            try
            {
                IList<IFile> files = await FileSystem.Current.LocalStorage.GetFilesAsync();

                // One timestamp for the whole run keeps all of its files under a single key
                // prefix. The format is dash-separated UTC down to milliseconds, so prefixes sort
                // in time order.
                if (timestamp == null) timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-fff");
                if (mediaSent == null) mediaSent = new List<String>();
                // mediaSent names files already sent by another path; UploadAllFilter excludes
                // exact name matches along with models and logs.
                var files_to_upload = files.SafeFilter().UploadAllFilter(mediaSent);

                foreach (IFile file in files_to_upload)
                {
                    var fileResult = await Upload(file.Name, App.User._id + "/" + timestamp + "/" + file.Name);
                    if (fileResult.status.Equals(API.FileUploadStatus.NOT_UPLOADED)) return false;
                }
            }
            catch { return false; }

            return true;
        }

        /// <summary>
        /// True only while a force-upload task exists and has not finished in any way (completed,
        /// faulted or cancelled).
        /// </summary>
        public static Boolean IsUploadRequestedAssignmentsTaskActive => UploadRequestedAssignmentsTask != null
                                                                        && !UploadRequestedAssignmentsTask.IsCanceled
                                                                        && !UploadRequestedAssignmentsTask.IsCompleted
                                                                        && !UploadRequestedAssignmentsTask.IsFaulted;
        /// <summary>
        /// Assignment ids whose force upload ended with is_uploaded. The list is only ever added to
        /// here, so for the life of the process these ids are skipped for both re-upload and
        /// result_missing reporting.
        /// </summary>
        static List<string> RecentForceUploads { get; set; }
        /// <summary>
        /// Runs one force upload at a time. While a previous task is active, it returns a completed
        /// task whose result is null, which differs from the empty list returned when nothing
        /// matched. Otherwise it selects local responses for the requested assignment ids, reports
        /// ids with no local response as result_missing, uploads the rest with all media and
        /// records the successes.
        /// </summary>
        public static Task<List<ModelSummary>> ForceUploadResponses(List<string> assignment_ids, UploadMethod uploadMethod = UploadMethod.not_specified)
        {
            if (IsUploadRequestedAssignmentsTaskActive) return Task.FromResult<List<ModelSummary>>(null);

            UploadRequestedAssignmentsTask = Task.Run(async () =>
            {
                // Created lazily inside the task because the static property starts out null.
                if (RecentForceUploads == null) RecentForceUploads = new List<string>();

                // 1. Fetch the Responses that need to be force uploaded
                App.Responses = App.Responses ?? await Model.Load<ResponseListModel>(nullReturnAllowed: true); // Refresh from storage
                // The cached App.Responses is used if present; otherwise it is reloaded from
                // storage. Only responses with a valid place_assignment_id in the request are
                // kept.
                var force_upload_responses = App.Responses?.responses
                                                  .AsNotNull()
                                                  .Where(x => x != null && x.place_assignment_id.IsValid() && assignment_ids.Contains(x.place_assignment_id))
                                                  .ToList();

                // Filter responses that have a recent force upload request
                force_upload_responses = force_upload_responses.Where(x => !RecentForceUploads.Contains(x.place_assignment_id)).ToList();

                // Both flags are set on the shared response objects. should_upload is also needed
                // later, because UploadResponses counts a response as completed only when
                // should_upload is set.
                foreach (var response in force_upload_responses)
                {
                    response.force_upload = true;
                    response.should_upload = true;
                }

                // 2. Extract the assignment_ids from the above responses.
                var force_upload_assignment_ids = force_upload_responses.Select(x => x.place_assignment_id);

                // 3. The requested assignment ids that have no corresponding results (as obtained in step 2) are communicated to the server as assignment_progress updates with the result_missing status
                var ids_without_results = assignment_ids.Where(x => !force_upload_assignment_ids.Contains(x) && !RecentForceUploads.Contains(x)).ToList();
                // Example: the request is [a, b, c], local responses exist for a and b, and a is
                // in RecentForceUploads. The responses to upload are then [b], and
                // ids_without_results is [c], because a is excluded as recent.
                if (ids_without_results.HasItems())
                {
                    Log.DebugWrite($"S3Utilities.ForceUploadResponses()-> Found {ids_without_results.Count} non-existing results for force upload requests.");

                    var empty_assignment_progresses = ids_without_results.Select(x => new AssignmentProgressModel
                    {
                        assignment_id = x,
                        progress = new List<AssignmentProgress> { new AssignmentProgress { status = AssignmentProgress.AssignmentProgressStatus.result_missing.ToString() } },
                    }).ToList();

                    // App.Api may not be created yet when this runs from a background trigger, so
                    // it is created on demand.
                    App.Api = App.Api ?? new API();
                    await App.Api.SendResponsesProgress(empty_assignment_progresses);

                    Log.DebugWrite($"S3Utilities.ForceUploadResponses()-> Sent {empty_assignment_progresses.Count} non-existing results.");
                }

                // Nothing left to upload after filtering: an empty list, not null.
                if (!force_upload_responses.HasItems()) return new List<ModelSummary>();

                Log.DebugWrite($"S3Utilities.ForceUploadResponses()-> Found {force_upload_responses.Count} force upload requests.");

                // stealth is false, so the UI events fire, and uploadMethod is passed through to
                // decide archiving and notifications.
                var result = await UploadResponses(responses: force_upload_responses, mediaRule: MediaUploadRule.ALL, stealth: false, uploadMethod: uploadMethod);

                // This query is deferred and only runs in AddRange below, so it reads is_uploaded
                // after UploadResponses has finished.
                var uploaded_assignment_ids = force_upload_responses.AsNotNull()
                                                                    .Where(x => x != null && x.is_uploaded)
                                                                    .Select(x => x.place_assignment_id);

                // Add to RecentForceUploads for uploads with a successful response
                RecentForceUploads = RecentForceUploads ?? new List<string>();
                RecentForceUploads.AddRange(uploaded_assignment_ids);
                return result;
            });

            // The caller gets the same task that is stored, so
            // IsUploadRequestedAssignmentsTaskActive tracks it.
            return UploadRequestedAssignmentsTask;
        }

        /// <summary>
        /// Every event is raised from inside the Task.Run body of UploadResponses, so handlers run
        /// on a thread-pool thread. All except OnUploadsEnded are skipped when stealth is true.
        /// </summary>
        public static event ResponsesDelegate OnUploadStarted;
        public static event SummariesDelegate OnUploadCompleted;
        public static event ResponseStartDelegate OnResponseUploadStarted;
        public static event ResponseDelegate OnResponseInfoUploadedSuccess;
        public static event ResponseDelegate OnResponseInfoUploadedFailed;
        public static event ResponseDelegate OnResponseMediaUploaded;
        public static event SummaryAndProgressDelegate OnResponseUploadProgress;
        public static event ProgressDelegate OnTotalUploadProgress;
        public static event EmptyDelegate OnUploadsEnded;

        /// <summary>
        /// The most recent force-upload task. It is a public field, so assigning it from outside
        /// also changes what counts as active.
        /// </summary>
        public static Task<List<ModelSummary>> UploadRequestedAssignmentsTask;
        /// <summary>
        /// Uploads the given responses on the thread pool and returns one ModelSummary per
        /// response. First it marks each response as uploading and totals the media bytes. Next it
        /// posts new responses or puts existing ones, then saves App.Responses. Then it uploads
        /// each response's media, stopping once maxConsecutiveFailureCount is reached. Finally it
        /// resets the flags, reconciles with App.Responses, notifies the server, archives or keeps
        /// the responses, saves, raises the completion events and fetches pending survey updates.
        /// </summary>
        public static Task<List<ModelSummary>> UploadResponses(List<SurveyModel> responses,
                                                               MediaUploadRule mediaRule = MediaUploadRule.ALL,
                                                               bool stealth = false,
                                                               bool ignoreResponsePut = false,
                                                               bool isInBackground = false,
                                                               UploadMethod uploadMethod = UploadMethod.not_specified)
        {
            return Task.Run(async () =>
            {
                App.Api = App.Api ?? new API();
                // The survey list is loaded from storage only when not cached, and the result is
                // cached back into App.Surveys.
                var surveys = App.Surveys ?? await Model.Load<SurveyListModel>(false);

                App.Surveys = surveys;
                Log.Write($"S3Utilities.UploadResponses()-> Upload START, projects to upload: {responses.Count}, media rule: {mediaRule.ToString()}");
                // In stealth mode App.UploadInProgress is not set and OnUploadStarted does not
                // fire.
                if (!stealth)
                {
                    App.UploadInProgress = true;
                    OnUploadStarted?.Invoke(responses);
                }

                int fullyUploaded = 0;
                double megabytes = 0;

                var updates_made = false;
                foreach (SurveyModel response in responses)
                {
                    response.is_uploading = true;
                    if (!response.media_uploaded)
                    {
                        var media_files = response.GetMediaToUpload(mediaRule);
                        // The total comes from responses whose media is not yet uploaded, and each
                        // response's megabytes are rounded to a whole number. For example, files
                        // of 2.4 and 0.3 MB add 3, not 2.7.
                        megabytes += Convert.ToInt64(media_files.Sum(x => x.size_megabytes));
                    }
                }

                long totalBytes = (long)(megabytes * 1_000_000);
                // The Math.Max floor of 1 keeps TotalBytes nonzero, so a percentage worked out
                // from it never divides by zero when there is no media.
                var uploadProgress = new StreamTransferProgressArgs(0, 0, Math.Max(totalBytes, 1));

                var failureCount = 0;
                // The data and media phases run inside this using block; its callback passes a
                // time value to App.GAHelper when one exists.
                using (var uploader_time_helper = new TimeTrackingHelper((time) => App.GAHelper?.TrackTiming("S3Utilities", time, "Upload", "Responses"), $"{nameof(S3Utilities)}.{nameof(S3Utilities.UploadResponses)}"))
                {
                    foreach (SurveyModel response in responses)
                    {
                        // Each file is converted to bytes separately here; for example, 0.5 MB
                        // becomes 500000, which OnResponseUploadStarted receives as the size.
                        long responseBytesToUpload = response.GetMediaToUpload(mediaRule).Sum(x => Convert.ToInt64(x.size_megabytes * 1_000_000));
                        if (!stealth && OnResponseUploadStarted != null) OnResponseUploadStarted(response, responseBytesToUpload);

                        // Upload survey response info
                        response.upload_method = uploadMethod.ToString();
                        // POST path: runs for responses without a response_id whose data is not
                        // yet uploaded. On success, data_uploaded_date is stamped with the UTC
                        // time.
                        if (!response.data_uploaded && String.IsNullOrEmpty(response.response_id))
                        {
                            Log.Write($"S3Utilities.UploadResponses()-> Upload response info START - survey: {response?._id}, response: {response?.response_id}, place: {response?.place?._id}, method: {uploadMethod.ToString()}");
                            if (await App.Api.PostResponse(response, isInBackground))
                            {
                                response.data_uploaded_date = DateTime.UtcNow;
                                if (!stealth && OnResponseInfoUploadedSuccess != null) OnResponseInfoUploadedSuccess(response);
                            }
                            else if (!stealth && OnResponseInfoUploadedFailed != null) OnResponseInfoUploadedFailed(response);
                            Log.Write($"S3Utilities.UploadResponses()-> Upload response info FINISH, success: {response?.data_uploaded}");
                        }
                        // Put survey response info - Put is repurposed as an additional Post for Request Assignments that DO NOT require a survey response.
                        else if (!ignoreResponsePut && !String.IsNullOrEmpty(response.response_id) && !response.data_uploaded)
                        {
                            // PUT path: runs for responses that already have a response_id but
                            // whose data is not marked uploaded, unless ignoreResponsePut is set.
                            Log.Write($"S3Utilities.UploadResponses()-> Put response info START - survey: {response?._id}, response: {response?.response_id}, place: {response?.place?._id}");
                            if (await App.Api.PutResponse(response, isInBackground))
                            {
                                response.data_uploaded_date = DateTime.UtcNow;
                                if (!stealth && OnResponseInfoUploadedSuccess != null) OnResponseInfoUploadedSuccess(response);
                            }
                            else if (!stealth && OnResponseInfoUploadedFailed != null) OnResponseInfoUploadedFailed(response);
                            Log.Write($"S3Utilities.UploadResponses()-> Put response info FINISH, success: {response?.data_uploaded}");
                        }
                    }

                    // Data results are saved before any media is sent, so posted ids and dates are
                    // persisted even if the media phase stops early.
                    await App.Responses.Save(true, true, null, "s3_data");

                    foreach (SurveyModel response in responses)
                    {
                        // Upload survey response media
                        var responseMediaFiles = response.GetMediaToUpload(mediaRule);
                        // The per-response progress total is rebuilt from the same media list that
                        // is uploaded below, with the same floor of 1 byte.
                        var responseProgress = new StreamTransferProgressArgs(0, 0, Math.Max(responseMediaFiles.Sum(x => Convert.ToInt64(x.size_megabytes * 1_000_000)), 1));

                        if (responseMediaFiles.HasItems())
                        {
                            Log.Write($"S3Utilities.UploadResponses()-> Upload response media START - file count: {responseMediaFiles.Count()}, rule: {mediaRule.ToString()}");

                            // The media loop for one response runs inside a Polly policy
                            // configured for one retry after a two-second wait.
                            await Policy.Handle<Exception>().WaitAndRetry(1, retryAttempt => TimeSpan.FromSeconds(2))
                                .Execute(async () =>
                                {
                                    foreach (FileSummary fileSummary in responseMediaFiles)
                                    {
                                        // Example: a 3.2 MB file is 3,200,000 bytes. GetTimeout
                                        // gives 128,000 ms, which is above the 30,000 floor, so
                                        // the upload may take 128 seconds.
                                        long fileBytesToUpload = (long)(fileSummary.size_megabytes * 1_000_000);
                                        StreamTransferProgressArgs lastFileProgress = new StreamTransferProgressArgs(0, 0, Math.Max(fileBytesToUpload, 1));

                                        var fileResult = await fileSummary.Upload(Math.Max(defaultMediaTimeoutMs, fileBytesToUpload.GetTimeout()), (o, progress) =>
                                        {
                                            // The SDK reports cumulative bytes for the current
                                            // file, so the difference from the previous event is
                                            // added to both the response and the overall totals.
                                            // For example, events at 100k and then 250k add 100k
                                            // and then 150k.
                                            var transfered = progress.TransferredBytes - lastFileProgress.TransferredBytes;
                                            responseProgress = new StreamTransferProgressArgs(transfered, responseProgress.TransferredBytes + transfered, responseProgress.TotalBytes);
                                            uploadProgress = new StreamTransferProgressArgs(transfered, uploadProgress.TransferredBytes + transfered, uploadProgress.TotalBytes);
                                            lastFileProgress = progress;
                                            if (!stealth && OnResponseUploadProgress != null) OnResponseUploadProgress(response, responseProgress);
                                            if (!stealth && OnTotalUploadProgress != null) OnTotalUploadProgress(uploadProgress);
                                        });

                                        // Set failure count
                                        if (fileResult.status == API.FileUploadStatus.NOT_UPLOADED)
                                        {
                                            // NOT_FOUND neither raises nor resets the counter;
                                            // only UPLOADED resets it.
                                            failureCount++;
                                            Log.DebugWrite("S3Utilities.UploadResponses()-> Failed to upload file, fail counter: " + failureCount);
                                            if (failureCount >= maxConsecutiveFailureCount)
                                            {
                                                Log.DebugWrite("S3Utilities.UploadResponses()-> Upload fail limit reached, cancel remaining media uploads.");
                                                // Leaves this response's file loop only; the check
                                                // after the policy then stops the response loop as
                                                // well.
                                                break;
                                            }
                                        }
                                        else if (fileResult.status == API.FileUploadStatus.UPLOADED)
                                        {
                                            failureCount = 0;
                                        }
                                    }
                                });

                            // These counts read the flags each FileSummary holds after its own
                            // upload and are used only for the log line.
                            var count_file_upload_success = responseMediaFiles.Count(file => file.is_uploaded);
                            var count_file_upload_fail = responseMediaFiles.Count(file => file.is_not_uploaded);
                            var count_file_not_found = responseMediaFiles.Count(file => file.is_not_found);

                            Log.Write($"S3Utilities.UploadResponses()-> Upload response media FINISH - file count: {responseMediaFiles.Count()}, uploaded: {count_file_upload_success}, upload failed: {count_file_upload_fail}, missing: {count_file_not_found}");

                            // The counter carries over between responses, so this also stops when
                            // failures spread across several responses reach the limit. Later
                            // responses get no media upload, no OnResponseMediaUploaded event and
                            // no count in fullyUploaded.
                            if (failureCount >= maxConsecutiveFailureCount)
                            {
                                Log.DebugWrite("S3Utilities.UploadResponses()-> Upload fail limit reached, cancel remaining response uploads.");
                                break;
                            }
                        }
                        if (!stealth && OnResponseMediaUploaded != null) OnResponseMediaUploaded(response);

                        // A response whose data and media are both uploaded flags its matching
                        // survey for an update and counts toward fullyUploaded.
                        if (response.media_uploaded && response.data_uploaded)
                        {
                            var response_assignment = App.Surveys?.surveys?.FirstOrDefault(x => x != null && x._id == response._id);
                            if (response_assignment != null)
                            {
                                response_assignment.update_available = true;
                                response_assignment.update_request_time_now = DateTime.Now;
                                updates_made = true;
                            }

                            fullyUploaded++;
                        }
                    }
                }

                // Every passed response, including any skipped after the failure limit, is reset
                // to not uploading.
                foreach (SurveyModel resp in responses) { resp.is_uploading = false; }

                // Surveys are saved only when at least one survey was flagged above.
                if (App.Surveys != null && updates_made) await App.Surveys.Save(true, false, null, "upload_updates");

                // fullyUploaded is stored in a setting, counting only the responses that finished
                // in this call.
                talraRel.Helpers.Settings.RecentProjectUploadCount = fullyUploaded;
                Log.Write($"S3Utilities.UploadResponses()-> Upload END, projects fully uploaded: {fullyUploaded}");

                if (App.Responses?.responses != null && App.Responses.responses.HasItems())
                {
                    // completedResponses comes from the global list and requires should_upload,
                    // while remainingResponseCount counts the passed list. When the two differ, a
                    // warning is tracked and processing continues with the global list.
                    var completedResponses = App.Responses.responses.Where(response => response.should_upload && response.media_uploaded && response.data_uploaded).ToList();
                    var remainingResponseCount = responses.Count(response => response.media_uploaded && response.data_uploaded);
                    if (completedResponses.Count != remainingResponseCount)
                    {
                        // Handle inconsistent state better. Track occurrences
                        var ex = new InvalidOperationException("ResponseList was changed during S3 upload. Upload finished but cannot properly save state.");
                        var properties = new Dictionary<string, string>()
                        {
                            { "reason", "App.Responses completed count doesn't match uploaded response count" },
                            { "app_completed_count", completedResponses.Count.ToString() },
                            { "local_completed_count", remainingResponseCount.ToString() },
                        };
                        TrackingHelper.TrackHandledException(ex, properties, TrackingHelper.ExceptionSeverity.WARNING);
                    }

                    if (completedResponses.Count > 0)
                    {
                        foreach (var response in completedResponses)
                        {
                            // Each completed response is stamped and reported to the server before
                            // it is archived or kept.
                            response.last_uploaded_at = DateTime.UtcNow;
                            await App.Api.NotifyResponseMediaUploaded(response);

                            // Don't archive this response in App.Responses when this upload was done as part of a manual 'Check for Updated Assignments' or
                            // 'Push Notification' operation. This will provide a chance for the media URLs to remain after upload.
                            // Tap and Hold > History can be used to view the the list of uploaded responses and see their media which should then be visible.
                            if (!response.is_revision &&
                                (uploadMethod == UploadMethod.check_updates_force ||
                                 uploadMethod == UploadMethod.push_notification_force ||
                                 uploadMethod == UploadMethod.survey_updates_force ||
                                 uploadMethod == UploadMethod.daily_update_force))
                            {
                                // For a force method with a non-revision response, the place's
                                // assignment is marked as a revision and the response stays in
                                // App.Responses. If place is null, the response is neither marked
                                // nor finished.
                                if (response.place != null)
                                {
                                    response.place.assignment_non_null.is_revision = true; // Request Assignments created via Start button (NOT Resume button) won't have their responses passed here
                                }
                            }
                            else
                            {
                                // Every other completed response is handed to ResponseFinished on
                                // the global list.
                                App.Responses.ResponseFinished(response);
                            }
                        }

                        Log.Write($"Responses modified from Upload, remaining responses: {App.Responses.responses.Count}");
                        // Raised once after the whole batch, not once per response.
                        ResponseListModel.ResponseListUpdated();

                        // A device notification is shown only for the four force methods and
                        // background uploads, not for upload_page or not_specified.
                        if (uploadMethod == UploadMethod.check_updates_force
                            || uploadMethod == UploadMethod.push_notification_force
                            || uploadMethod == UploadMethod.survey_updates_force
                            || uploadMethod == UploadMethod.daily_update_force
                            || uploadMethod == UploadMethod.background)
                        {
                            // The DependencyService implementation is used when App.DeviceInfo has
                            // not been set.
                            var deviceInfo = App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>();
                            var properties = new Dictionary<string, string>();
                            // These properties travel with the notification so a tap can open
                            // history; show_alert_if_foreground asks for an alert when the app is
                            // open.
                            properties.Add("type", "OpenHistory");
                            properties.Add("show_alert_if_foreground", "true");

                            var notification_title = string.Empty;
                            var notification_text = string.Empty;
                            // With more than one response the text gives a count, for example "3
                            // Assignment(s) automatically uploaded…". With one or zero it names
                            // the title of the first response, if there is one.
                            if (completedResponses.Count() > 1)
                            {
                                notification_text = $"{completedResponses.Count()} Assignment(s) automatically uploaded. Tap for more details.";
                            }
                            else
                            {
                                var assignment_details = string.Empty;
                                var response = completedResponses.FirstOrDefault();
                                if (response != null)
                                {
                                    assignment_details = $"for {response.title}";
                                }
                                notification_text = $"Your assignment {assignment_details} was automatically uploaded. Tap for more details.";
                            }

                            // Only Android gets a title; other platforms pass an empty string.
                            if (App.IsAndroid) { notification_title = "Assignment Uploaded"; }
                            deviceInfo.ShowNotification(notification_text, properties, notification_title);
                        }
                    }

                    // The save tag records which rule ran: THUMBNAILS gives "s3_thumbnails" and
                    // any other rule gives "s3_full".
                    await App.Responses.Save(true, true, null, mediaRule == MediaUploadRule.THUMBNAILS ? "s3_thumbnails" : "s3_full");
                }
                else
                {
                    // When there is no global list, nothing is archived, notified or saved; a
                    // warning is tracked if the caller passed any responses.
                    if (responses.HasItems())
                    {
                        var responseCount = responses.Count(response => response.media_uploaded && response.data_uploaded);

                        // Handle inconsistent state better. Track occurrences
                        var ex = new InvalidOperationException("ResponseList was changed during S3 upload. Upload finished but cannot properly save state.");
                        var properties = new Dictionary<string, string>()
                        {
                            { "reason", "App.Responses is null or has no responses" },
                            { "local_count", responses.Count.ToString() },
                            { "local_completed_count", responseCount.ToString() },
                        };
                        TrackingHelper.TrackHandledException(ex, properties, TrackingHelper.ExceptionSeverity.WARNING);
                    }
                }

                // A summary is built for every passed response, including those skipped or only
                // partly uploaded.
                var results = new List<ModelSummary>();
                foreach (SurveyModel response in responses)
                {
                    ModelSummary s = await response.GetModelSummary();
                    results.Add(s);
                }

                if (!stealth && OnUploadCompleted != null) OnUploadCompleted(results, fullyUploaded);
                // Cleared in every mode, although only non-stealth runs set it.
                App.UploadInProgress = false;

                //Check for survey updates
                if (App.Surveys != null && App.Surveys.is_updates_needed)
                {
                    // Runs after the upload and reuses App.Api with the current position and the
                    // list of surveys needing updates.
                    await App.Api.GetSurveyUpdates(App.Position, App.Surveys.surveys_needing_updates); // No need to show feedback
                }

                // Fires even in stealth mode, unlike the other events.
                OnUploadsEnded?.Invoke();

                return results;
            });
        }

        #region Convenience class extensions

        /// <summary>
        /// Narrows file summaries by rule. ALL returns the same list instance, and NONE keeps only
        /// "data" files. THUMBNAILS keeps the data files and adds a new "min-" summary for each
        /// image. For example, [a.jpg (image), m.json (data)] becomes [m.json, min-a.jpg]. Files of
        /// other types, such as video, are dropped under NONE and THUMBNAILS.
        /// </summary>
        private static List<FileSummary> Filter(this List<FileSummary> files, MediaUploadRule uploadRule)
        {
            switch (uploadRule)
            {
                case MediaUploadRule.ALL:
                    return files;
                case MediaUploadRule.NONE:
                    return files.Where(file => file.file_type.Equals("data")).ToList();
                case MediaUploadRule.THUMBNAILS:
                    var thumbnailFileSummaries = files.Where(file => file.file_type.Equals("data")).ToList(); // Media previously removed from the list before this point are set for deletion and potentially lost.
                    foreach (FileSummary fileSummary in files) if (fileSummary.file_type.Equals("image")) thumbnailFileSummaries.Add(new FileSummary() { local_path = $"min-{fileSummary.local_path}", file_type = fileSummary.file_type });
                    return thumbnailFileSummaries;
                default:
                    return files;
            }
        }

        /// <summary>
        /// Sends the current logs. The user comes from App.User or storage, and the method stops
        /// without a user id. Android daily logs go as JSON objects under
        /// userId/timestamp_daily_logs/, and log files go under userId/timestamp_logs/. Then
        /// App.Api.LogsSent is called.
        /// </summary>
        public static async Task UploadLogs()
        {
            UserModel user = App.User ?? await Model.Load<UserModel>(false);

            App.User = user;
            if (App.User == null || String.IsNullOrEmpty(App.User._id)) return;
            String timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-fff");

            await Policy.Handle<Exception>().WaitAndRetry(1, retryAttempt => TimeSpan.FromSeconds(2))
                .Execute(async () =>
                {
                    // Upload any DailyLogs
                    if (App.IsAndroid)
                    {
                        var dailyLogs = Log.GetDailyLogs();
                        foreach (DailyLog dailyLog in dailyLogs)
                        {
                            // UploadObject serializes each DailyLog to JSON; its name becomes the
                            // last key segment.
                            await UploadObject(App.User._id + "/" + timestamp + "_daily_logs/" + dailyLog.name, dailyLog, S3Utilities.defaultMediaTimeoutMs);
                        }
                    }

                    // Upload Logs/ folder contents for backwards compatibility
                    var log_files = await Log.GetLogs();
                    foreach (IFile log_file in log_files)
                    {
                        // The file's full Path is passed as the local name and its bare Name
                        // becomes the key; the timeout is the 30-second default.
                        if (log_file != null) await Upload(log_file.Path, App.User._id + "/" + timestamp + "_logs/" + log_file.Name, null, S3Utilities.defaultMediaTimeoutMs);
                    }

                    // Communicate the request to server
                    App.Api.LogsSent(App.User);
                });
        }

        /// <summary>
        /// Builds a diagnostics bundle and uploads it while reporting overall progress to callback.
        /// Files come from every summary in the diagnostics list plus a legacy log.txt when
        /// present. Models are stored as JSON under timestamp_models, followed by logs and then
        /// each file. The returned result lists the files, each carrying its own upload_result.
        /// </summary>
        public static async Task<DiagnosticsResult> UploadDiagnostics(bool includeCache = false, Action<StreamTransferProgressArgs> callback = null)
        {
            DiagnosticsResult result = new DiagnosticsResult();

            var currentSummary = await DiagnosticsSummaryList.Generate(includeCache);
            var files = new List<FileSummary>();
            foreach (ModelSummary summary in currentSummary.summary_list) { if (summary?.files != null) files.AddRange(summary.files); }

            // Catching log.txt separately for legacy purposes
            var legacyLogFile = new FileSummary("log.txt");

            // log.txt is added only when it exists, so a missing legacy log never produces a
            // NOT_FOUND entry.
            if (await legacyLogFile.FileExists()) files.Add(legacyLogFile);

            // Ascending size, so small files are sent first.
            files.Sort((x, y) => { return x.size_megabytes > y.size_megabytes ? 1 : x.size_megabytes == y.size_megabytes ? 0 : -1; });
            // The total is rounded up to whole megabytes before conversion; for example, 2.3 MB of
            // files gives a total of 3,000,000 bytes.
            Int64 totalSizeBytes = Convert.ToInt64(Math.Ceiling(files.Sum(x => x.size_megabytes)) * 1_000 * 1_000);

            String timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-fff");

            await Policy.Handle<Exception>().WaitAndRetry(1, retryAttempt => TimeSpan.FromSeconds(2))
                .Execute(async () =>
                {
                    StreamTransferProgressArgs totalProgress = new StreamTransferProgressArgs(0, 0, Math.Max(totalSizeBytes, 1));
                    // An initial zero-progress report lets the callback show the total before any
                    // bytes move.
                    callback?.Invoke(totalProgress);

                    //data files upload
                    foreach (Model model in currentSummary.models.AsNotNull())
                    {
                        if (model != null)
                        {
                            Type modelType = model.GetType();
                            // Keys are named by the model's runtime type name, and each JSON put
                            // gets 90 seconds.
                            await UploadObject(App.User._id + "/" + timestamp + "_models/" + modelType.ToString(), model, 90_000);
                        }
                    }

                    // Upload any DailyLogs
                    if (App.IsAndroid)
                    {
                        var dailyLogs = Log.GetDailyLogs();
                        foreach (DailyLog dailyLog in dailyLogs)
                        {
                            await UploadObject(App.User._id + "/" + timestamp + "_daily_logs/" + dailyLog.name, dailyLog, S3Utilities.defaultMediaTimeoutMs);
                        }
                    }

                    // Upload Logs/ folder contents for backwards compatibility
                    var log_files = await Log.GetLogs();
                    foreach (IFile log_file in log_files)
                    {
                        if (log_file != null) await Upload(log_file.Path, App.User._id + "/" + timestamp + "_logs/" + log_file.Name);
                    }

                    foreach (FileSummary file in files)
                    {
                        if (file != null)
                        {
                            long fileBytes = Convert.ToInt64(file.size_megabytes * 1_000 * 1_000);
                            StreamTransferProgressArgs lastFileProgress = new StreamTransferProgressArgs(0, 0, Math.Max(fileBytes, 1));
                            // The local path doubles as the last key segment, and the result is
                            // stored on the summary that the caller receives.
                            file.upload_result = await Upload(file.local_path, App.User._id + "/" + timestamp + "/" + file.local_path, (model, progress) =>
                            {
                                // Progress is only worked out when a callback exists, and
                                // lastFileProgress is updated only inside this branch.
                                if (callback != null)
                                {
                                    var transfered = progress.TransferredBytes - lastFileProgress.TransferredBytes;
                                    totalProgress = new StreamTransferProgressArgs(transfered, totalProgress.TransferredBytes + transfered, totalProgress.TotalBytes);
                                    callback(totalProgress);
                                    lastFileProgress = progress;
                                }
                            });
                        }
                    }
                });

            result.file_summaries = files;
            return result;
        }

        /// <summary>
        /// Stores the scan results as JSON under
        /// userId/timestamp_scan_diagnostics/scan_results.txt. When scanResults.logs holds a valid
        /// value, that local file is also uploaded as scan_logs.txt, with 90 seconds allowed for
        /// each put.
        /// </summary>
        public static async Task UploadScanDiagnostics(BarcodeScanTestModel scanResults)
        {
            String timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-fff");
            await Policy.Handle<Exception>().WaitAndRetry(1, retryAttempt => TimeSpan.FromSeconds(2))
                .Execute(async () =>
                {
                    var scanResultsPath = App.User._id + "/" + timestamp + "_scan_diagnostics";
                    await UploadObject($"{scanResultsPath}/scan_results.txt", scanResults, 90_000);

                    if (Utilities.IsValid(scanResults.logs)) await Upload(scanResults.logs, $"{scanResultsPath}/scan_logs.txt", null, 90_000);
                });
        }

        /// <summary>
        /// Uploads every file in the cache summary built from a fresh diagnostics list, smallest
        /// first, under userId/timestamp/localPath. It returns those summaries with upload_result
        /// filled in.
        /// </summary>
        public static Task<List<FileSummary>> UploadCache()
        {
            return Task.Run(async () =>
            {
                var ms = await ModelSummary.GenerateCacheSummary((await DiagnosticsSummaryList.Generate(false)).summary_list);

                var files = ms.files;
                files.Sort((x, y) => { return x.size_megabytes > y.size_megabytes ? 1 : -1; });
                String timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-fff");

                await Policy.Handle<Exception>().WaitAndRetry(1, retryAttempt => TimeSpan.FromSeconds(2))
                    .Execute(async () =>
                    {
                        foreach (FileSummary file in files)
                        {
                            if (file != null)
                            {
                                file.upload_result = await Upload(file.local_path, App.User._id + "/" + timestamp + "/" + file.local_path);
                            }
                        }
                    });

                return files;
            });
        }

        /// <summary>
        /// Sends diagnostics for a logged-in user: daily logs, log files and four fixed local
        /// files, then each response's media, then all remaining files. The result is true only
        /// when all four fixed files report UPLOADED; the media steps do not affect it, and any
        /// exception gives false.
        /// </summary>
        public static async Task<Boolean> SendDiagnostics()
        {
            if (App.User == null || !App.User.IsLoggedIn()) return false;


            try
            {
                // Two retries with exponential waits: 2^1 = 2 seconds before the first retry and
                // 2^2 = 4 seconds before the second.
                var policy = Policy.Handle<Exception>().WaitAndRetry(
                  2,
                  retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)));

                // These flags are assigned inside the policy body, so after a retry they hold the
                // values from the last attempt.
                Boolean responseListSent = false, logFileSent = false, userModelSent = false, surveyListSent = false;
                String timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-fff");
                await policy.Execute(async () =>
                {
                    // Upload any DailyLogs
                    if (App.IsAndroid)
                    {
                        var dailyLogs = Log.GetDailyLogs();
                        foreach (DailyLog dailyLog in dailyLogs)
                        {
                            await UploadObject(App.User._id + "/" + timestamp + "_daily_logs/" + dailyLog.name, dailyLog, S3Utilities.defaultMediaTimeoutMs);
                        }
                    }

                    // Upload Logs/ folder contents for backwards compatibility
                    var log_files = await Log.GetLogs();
                    foreach (IFile log_file in log_files)
                    {
                        if (log_file != null) await Upload(log_file.Path, App.User._id + "/" + timestamp + "_logs/" + log_file.Name);
                    }

                    responseListSent = await SendDiagnosticFile("iSurvey.ResponseListModel", timestamp);
                    userModelSent = await SendDiagnosticFile("iSurvey.UserModel", timestamp);
                    surveyListSent = await SendDiagnosticFile("iSurvey.SurveyListModel", timestamp);
                    logFileSent = await SendDiagnosticFile("log.txt", timestamp);
                });
                // Paths whose media was fully accepted are collected here so the UploadAll call
                // below can skip files already sent.
                var mediaSent = await SendMediaForResponses(timestamp);

                // Send remaining media
                await UploadAll(timestamp, mediaSent);

                return responseListSent && logFileSent && userModelSent && surveyListSent;
            }
            catch { return false; }
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Returns true only when fileName exists directly in LocalStorage and Upload reports
        /// UPLOADED. The key is userId/timestamp/name, and a missing file returns false without an
        /// upload attempt.
        /// </summary>
        private static async Task<Boolean> SendDiagnosticFile(String fileName, String timestamp = null)
        {
            IFolder folder = FileSystem.Current.LocalStorage;
            if (folder != null)
            {
                if (await folder.CheckExistsAsync(fileName) == ExistenceCheckResult.FileExists)
                {
                    IFile responseListFile = await folder.GetFileAsync(fileName);
                    if (timestamp == null) timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-fff");
                    return (await Upload(responseListFile.Name, App.User._id + "/" + timestamp + "/" + responseListFile.Name)).status.Equals(API.FileUploadStatus.UPLOADED);
                }
                else return false;
            }
            else return false;
        }

        /// <summary>
        /// Reloads the response list from storage and sends each response's media through
        /// App.Api.UploadMedia under userId/timestamp. It returns the local paths of responses
        /// whose media all came back with a status other than NOT_UPLOADED; an exception returns
        /// whatever was collected up to that point.
        /// </summary>
        private static async Task<List<String>> SendMediaForResponses(String timestamp = null)
        {
            ResponseListModel responses = await Model.Load<ResponseListModel>(true);
            var mediaSent = new List<string>();
            try
            {
                if (timestamp == null) timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-fff");

                foreach (SurveyModel response in responses.responses)
                {
                    // Upload remaining media
                    var responseMediaPaths = response.GatherMedia().Select(x => x.local_path).ToList();
                    var mediaToUploadCount = responseMediaPaths.Count();
                    if (responseMediaPaths != null)
                    {
                        // Call API
                        var resultSuccessCount = (await App.Api.UploadMedia(responseMediaPaths, App.User._id + "/" + timestamp)).Where(uploadResult => !uploadResult.status.Equals(API.FileUploadStatus.NOT_UPLOADED)).ToList().Count();

                        // All photos in responseMediaPaths have been uploaded
                        if (mediaToUploadCount - resultSuccessCount == 0) mediaSent.AddRange(responseMediaPaths);
                    }
                }

                return mediaSent;
            }
            catch { return mediaSent; }
        }

        #endregion

        #region Extensions

        /// <summary>
        /// Maps the lowercased extension after the last dot to a MIME type, with text/plain as the
        /// fallback. A dot at index 0, as in ".png", is not treated as an extension, and a null
        /// name counts as empty. For example, "IMG.JPG" gives ".jpg" and so "image/jpeg", and
        /// "clip.amr" gives "audio/wav".
        /// </summary>
        static String ContentType(String fileName)
        {
            String end = "";
            if (Utilities.OnNull(fileName, "").LastIndexOf(".") > 0) end = Utilities.OnNull(fileName, "").Substring(Utilities.OnNull(fileName, "").LastIndexOf(".")).ToLower();

            if (end == ".mov") return "movie/quicktime";
            else if (end == ".jpeg" || end == ".jpg") return "image/jpeg";
            else if (end == ".png") return "image/png";
            else if (end == ".gif") return "image/gif";
            else if (end == ".mp4") return "video/mp4";
            else if (end == ".mp3" || end == ".amr" || end == ".wav") return "audio/wav";
            else return "text/plain";
        }

        /// <summary>
        /// On Android only models, logs, images, videos and archives pass; on other platforms every
        /// file passes except names containing "googleanalytics".
        /// </summary>
        public static IList<IFile> SafeFilter(this IList<IFile> files)
        {
            if (App.IsAndroid)
            {
                return files.Where(file => file.IsModel() || file.IsLog() || file.IsImage() || file.IsVideo() || file.IsArchive()).ToList();
            }
            else
            {
                return files.Where(file => !file.IsGAFile()).ToList(); //no @output filter at this point
            }
        }

        /// <summary>
        /// Drops models, logs and any file whose Name exactly matches an entry in mediaUploaded.
        /// </summary>
        public static IList<IFile> UploadAllFilter(this IList<IFile> files, List<String> mediaUploaded)
        {
            return files.Where(file => !file.IsModel() && !file.IsLog() && !mediaUploaded.Contains(file.Name)).ToList();
        }

        /// <summary>
        /// The extension can appear anywhere in the name, in any case, so "a.JPG.bak" counts as an
        /// image.
        /// </summary>
        public static Boolean IsImage(this IFile file)
        {
            return file.Name.ToLower().Contains(".jpg") || file.Name.ToLower().Contains(".jpeg") || file.Name.ToLower().Contains(".png") || file.Name.ToLower().Contains(".tiff");
        }

        /// <summary>
        /// Same substring matching as IsImage, so "notes.mov.txt" counts as a video.
        /// </summary>
        public static Boolean IsVideo(this IFile file)
        {
            return file.Name.ToLower().Contains(".mov") || file.Name.ToLower().Contains(".mp4") || file.Name.ToLower().Contains(".m4v") || file.Name.ToLower().Contains(".mpeg") || file.Name.ToLower().Contains(".3gp") || file.Name.ToLower().Contains(".webm") || file.Name.ToLower().Contains(".avi") || file.Name.ToLower().Contains(".mkv");
        }

        public static Boolean IsMedia(this IFile file)
        {
            return IsImage(file) || IsVideo(file);
        }

        /// <summary>
        /// An archive name contains "isurvey", "model" and a dash and is not media; for example,
        /// "iSurvey.ResponseListModel-1" is an archive.
        /// </summary>
        public static Boolean IsArchive(this IFile file)
        {
            return file.Name.ToLower().Contains("isurvey") && file.Name.ToLower().Contains("model") && file.Name.ToLower().Contains("-") && !IsMedia(file);
        }

        public static Boolean IsModel(this IFile file)
        {
            // Archives are excluded, so a name is never both a model and an archive;
            // "iSurvey.UserModel" is a model.
            return file.Name.ToLower().Contains("isurvey") && file.Name.ToLower().Contains("model") && !IsArchive(file) && !IsMedia(file);
        }

        public static Boolean IsLog(this IFile file)
        {
            // Unlike the other checks this one is case-sensitive, so "LOG.TXT" is not a log.
            return file.Name.Contains("log.txt");
        }

        public static Boolean IsGAFile(this IFile file)
        {
            return file.Name.ToLower().Contains("googleanalytics");
        }

        /// <summary>
        /// Video is tested before image, so a name matching both is typed "video"; everything else
        /// is "data". Only the name is set, not the size.
        /// </summary>
        public static FileSummary GetFileSummary(this IFile file)
        {
            String type = "data";

            if (IsVideo(file)) type = "video";
            else if (IsImage(file)) type = "image";

            return new FileSummary() { local_path = file.Name, file_type = type, };
        }

        /// <summary>
        /// Estimates milliseconds at 200 kbit/s: bytes × 8 / 200000, truncated to whole seconds,
        /// then × 1000, capped at 1,000,000. For example, 1,000,000 bytes gives 40 s, or 40,000 ms.
        /// Files under 25,000 bytes give 0, which UploadResponses raises to defaultMediaTimeoutMs.
        /// </summary>
        public static Int32 GetTimeout(this Int64 fileSize)
        {
            if (fileSize == 0) return defaultMediaTimeoutMs;
            else return Math.Min((Int32)(fileSize * 8 / 200000) * 1000, 1000000); // Timeout estimate assuming 200 kbit/s (2G)
        }
        #endregion

        #region Delegates

        /// <summary>
        /// Signatures for the static upload events above; SummaryDelegate is not used by any of
        /// them.
        /// </summary>
        public delegate void EmptyDelegate();
        public delegate void ProgressDelegate(StreamTransferProgressArgs progress);
        public delegate void SummaryAndProgressDelegate(SurveyModel response, StreamTransferProgressArgs progress);
        public delegate void SummaryDelegate(ModelSummary summary);
        public delegate void SummariesDelegate(List<ModelSummary> results, Int32 fullyUploaded);
        public delegate void ResponseDelegate(SurveyModel summary);
        public delegate void ResponseStartDelegate(SurveyModel summary, Int64 sizeBytes);
        public delegate void ResponsesDelegate(List<SurveyModel> responses);

        #endregion

        #region Enums

        /// <summary>
        /// Chooses which media a response uploads, through GetMediaToUpload and Filter. THUMBNAILS
        /// also picks the "s3_thumbnails" save tag.
        /// </summary>
        public enum MediaUploadRule
        {
            ALL,
            NONE,
            THUMBNAILS
        }

        /// <summary>
        /// Stored on each response as a string. The four *_force values keep non-revision responses
        /// in App.Responses after upload, and together with background they trigger the device
        /// notification.
        /// </summary>
        public enum UploadMethod
        {
            not_specified,
            check_updates_force,
            survey_updates_force,
            push_notification_force,
            background,
            upload_page,
            daily_update_force,
        }
        #endregion
    }
}
