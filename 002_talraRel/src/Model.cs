using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PCLStorage;

namespace talraRel
{
    /// <summary>
    /// Base of every stored model. A model is kept as JSON in local storage under
    /// "iSurvey.&lt;type name&gt;" (the names CleanArchives and the diagnostics look for), written
    /// through App.IOHelper when one is set and through PCLStorage otherwise; both reach the same
    /// folder.
    /// </summary>
    public class Model : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private const string MODEL_FILE_PREFIX = "iSurvey.";
        private const string BACKUP_SUFFIX = "_backup";

        /// <summary>
        /// One store operation at a time, so concurrent saves of the same model never interleave
        /// their writes.
        /// </summary>
        private static readonly SemaphoreSlim storeLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Non-ASCII characters are escaped, since IOHelper_Android writes ASCII only.
        /// </summary>
        private static readonly JsonSerializerSettings storeSettings = new JsonSerializerSettings
        {
            StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
        };

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Shallow copy: reference members are shared with this instance, and the copy has no
        /// PropertyChanged subscribers.
        /// </summary>
        public virtual Model Copy()
        {
            var copy = (Model)MemberwiseClone();
            copy.PropertyChanged = null;
            return copy;
        }

        /// <summary>
        /// Summarises the model's own stored file.
        /// </summary>
        public virtual Task<ModelSummary> GetModelSummary()
        {
            return Task.FromResult(new ModelSummary
            {
                title = GetType().Name,
                source = this,
                files = new List<FileSummary> { new FileSummary(GetFileName(GetType())) }
            });
        }

        private static string GetFileName(Type modelType)
        {
            return MODEL_FILE_PREFIX + modelType.Name;
        }

        /// <summary>
        /// Writes the model as JSON to sourceFile, or to the model's own file when sourceFile is
        /// empty. archive also writes a backup copy, which Load falls back to when the main file
        /// cannot be read. runAsync moves the work to a background thread; otherwise it starts on the
        /// caller's thread and uses the IOHelper's synchronous save, as startup needs. Failures are
        /// tracked, never thrown.
        /// </summary>
        public Task Save(bool runAsync = true, bool archive = false, string sourceFile = null, string task_identifier = null)
        {
            var fileName = string.IsNullOrEmpty(sourceFile) ? GetFileName(GetType()) : sourceFile;

            if (runAsync)
            {
                return Task.Run(() => Store(fileName, archive, true, task_identifier));
            }

            return Store(fileName, archive, false, task_identifier);
        }

        private async Task Store(string fileName, bool archive, bool runAsync, string task_identifier)
        {
            await storeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var data = JsonConvert.SerializeObject(this, storeSettings);
                var success = await Write(fileName, data, runAsync).ConfigureAwait(false);
                if (archive)
                {
                    success &= await Write(fileName + BACKUP_SUFFIX, data, runAsync).ConfigureAwait(false);
                }

                Log.DebugWrite("Model.Save()-> {0}, task: {1}, length: {2}, success: {3}", fileName, task_identifier, data.Length, success);
            }
            catch (Exception e)
            {
                Log.Write("Model.Save()-> Failed to save {0}, task: {1}, exception: {2}", fileName, task_identifier, e.Message);
                TrackingHelper.TrackHandledException(e, new Dictionary<string, string>
                {
                    { "file", fileName },
                    { "task_identifier", task_identifier }
                }, TrackingHelper.ExceptionSeverity.ERROR);
            }
            finally
            {
                storeLock.Release();
            }
        }

        private static async Task<bool> Write(string fileName, string data, bool runAsync)
        {
            var folder = FileSystem.Current.LocalStorage;

            if (App.IOHelper != null)
            {
                return runAsync
                    ? await App.IOHelper.Save(folder.Path, null, fileName, data).ConfigureAwait(false)
                    : App.IOHelper.SaveSync(folder.Path, null, fileName, data);
            }

            var file = await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting).ConfigureAwait(false);
            using (var stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite).ConfigureAwait(false))
            {
                var bytes = Encoding.UTF8.GetBytes(data);
                stream.SetLength(0);
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }

            return true;
        }

        /// <summary>
        /// Reads the stored model of type T. checkBackup falls back to the backup copy written by
        /// an archive save. loadAsFile reads the file straight through PCLStorage even when an
        /// IOHelper is set. When nothing can be read a new T is returned, or null when
        /// nullReturnAllowed.
        /// </summary>
        public static async Task<T> Load<T>(bool checkBackup = false, bool loadAsFile = false, bool userInitiatedRefresh = false, bool nullReturnAllowed = false) where T : Model, new()
        {
            var fileName = GetFileName(typeof(T));
            T model = null;

            await storeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (App.IOHelper != null && !loadAsFile)
                {
                    var content = App.IOHelper.Load(FileSystem.Current.LocalStorage.Path, null, fileName, checkBackup);
                    if (!string.IsNullOrEmpty(content))
                    {
                        model = JsonConvert.DeserializeObject<T>(content);
                    }
                }
                else
                {
                    model = await LoadFile<T>(fileName).ConfigureAwait(false);
                    if (model == null && checkBackup)
                    {
                        model = await LoadFile<T>(fileName + BACKUP_SUFFIX).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Model.Load()-> Failed to load {0}, exception: {1}", fileName, e.Message);
                TrackingHelper.TrackHandledException(e, new Dictionary<string, string>
                {
                    { "file", fileName },
                    { "check_backup", checkBackup.ToString() },
                    { "user_initiated_refresh", userInitiatedRefresh.ToString() }
                }, TrackingHelper.ExceptionSeverity.ERROR);
            }
            finally
            {
                storeLock.Release();
            }

            Log.DebugWrite("Model.Load()-> {0}, found: {1}, user initiated: {2}", fileName, model != null, userInitiatedRefresh);

            if (model == null && !nullReturnAllowed)
            {
                model = new T();
            }

            return model;
        }

        private static async Task<T> LoadFile<T>(string fileName) where T : Model
        {
            var folder = FileSystem.Current.LocalStorage;
            if (await folder.CheckExistsAsync(fileName).ConfigureAwait(false) != ExistenceCheckResult.FileExists)
            {
                return null;
            }

            return await (await folder.GetFileAsync(fileName).ConfigureAwait(false)).LoadAsModel<T>().ConfigureAwait(false);
        }

        /// <summary>
        /// A keyed group for grouped lists; collapsed groups are usually kept empty by their pages.
        /// </summary>
        public class Grouping<K, T> : ObservableCollection<T>
        {
            public K Key { get; private set; }

            public bool collapsed { get; set; }

            public string description { get; set; }

            public Grouping(K key, IEnumerable<T> items)
            {
                Key = key;
                foreach (var item in items ?? new T[0])
                {
                    Items.Add(item);
                }
            }

            public Grouping(K key, IEnumerable<T> items, string description) : this(key, items)
            {
                this.description = description;
            }
        }

        /// <summary>
        /// A keyed list whose key carries the header state itself.
        /// </summary>
        public class SimpleGrouping<K, T> : List<T>
        {
            public K Key { get; private set; }

            public SimpleGrouping(K key, IEnumerable<T> items) : base(items ?? new T[0])
            {
                Key = key;
            }
        }
    }
}
