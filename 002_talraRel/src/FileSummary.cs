using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.Runtime;
using Newtonsoft.Json;
using PCLStorage;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// A file in local storage named by local_path, with the outcome of its last upload. Media is
    /// uploaded under its local name, which is also the key RestoreAnswers downloads it by.
    /// </summary>
    public class FileSummary
    {
        public string local_path { get; set; }

        /// <summary>
        /// "image", "video", "audio" or "data".
        /// </summary>
        public string file_type { get; set; }

        public API.FileUploadResult upload_result { get; set; }

        /// <summary>
        /// The "min-" thumbnail of an image, kept here so its upload state is saved with the
        /// image's.
        /// </summary>
        public FileSummary thumbnail { get; set; }

        public FileSummary()
        {
        }

        public FileSummary(string local_path)
        {
            this.local_path = local_path;
            file_type = "data";
        }

        /// <summary>
        /// Read from the file on every access; a missing file counts as 0.
        /// </summary>
        [JsonIgnore]
        public double size_megabytes
        {
            get
            {
                var deviceInfo = App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>();
                if (deviceInfo == null || string.IsNullOrEmpty(local_path))
                {
                    return 0;
                }

                return deviceInfo.GetFileSize(local_path) / 1_000_000.0;
            }
        }

        [JsonIgnore]
        public bool is_uploaded => upload_result?.status == API.FileUploadStatus.UPLOADED;

        [JsonIgnore]
        public bool is_not_uploaded => upload_result?.status == API.FileUploadStatus.NOT_UPLOADED;

        [JsonIgnore]
        public bool is_not_found => upload_result?.status == API.FileUploadStatus.NOT_FOUND;

        [JsonIgnore]
        public bool has_thumbnail => file_type == "image";

        [JsonIgnore]
        public bool thumbnail_uploaded => thumbnail?.is_uploaded == true;

        public FileSummary GetThumbnailFile()
        {
            if (thumbnail == null)
            {
                thumbnail = new FileSummary { local_path = $"min-{local_path}", file_type = file_type };
            }

            return thumbnail;
        }

        public async Task<bool> FileExists()
        {
            if (string.IsNullOrEmpty(local_path))
            {
                return false;
            }

            return await FileSystem.Current.LocalStorage.CheckExistsAsync(local_path) == ExistenceCheckResult.FileExists;
        }

        /// <summary>
        /// Uploads the file and keeps the result, which also decides is_uploaded and the other
        /// states.
        /// </summary>
        public async Task<API.FileUploadResult> Upload(int timeoutMs, Action<object, StreamTransferProgressArgs> progressListener = null)
        {
            upload_result = await S3Utilities.Upload(local_path, null, progressListener, timeoutMs);
            return upload_result;
        }

        /// <summary>
        /// Two summaries are equal when they name the same local file.
        /// </summary>
        public class Comparer : IEqualityComparer<FileSummary>
        {
            public bool Equals(FileSummary x, FileSummary y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                return x != null && y != null && x.local_path == y.local_path;
            }

            public int GetHashCode(FileSummary obj)
            {
                return obj?.local_path?.GetHashCode() ?? 0;
            }
        }
    }
}
