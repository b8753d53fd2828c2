/*
 * Reads, writes and deletes UTF-8 text files on Android, either under the app's internal files
 * directory or under external storage. Each public method first resolves its target through
 * GetFile, which picks the base directory, creates the folder and needs a Context from the context
 * property or MainActivity.CONTEXT. Failures are not thrown to the caller. They are logged,
 * reported through TrackingHelper and turned into false or an empty string. Load can fall back to
 * a sibling file named with a "_backup" suffix.
 */
using Android.Content;
using Android.OS;
using Java.IO;
using Survey.TransitionLogic;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using File = Java.IO.File;

[assembly: Xamarin.Forms.Dependency(typeof(talraRel.Android.IOHelper_Android))]
namespace talraRel.Android
{
    public class IOHelper_Android : IIOHelper
    {
        /// <summary>
        /// Optional Context. When it is unset, GetContext falls back to MainActivity.CONTEXT, and
        /// GetFile returns null if both are null.
        /// </summary>
        public Context context { get; set; }

        /// <summary>
        /// Runs SaveSync on the calling thread and wraps its result in an already completed task,
        /// so awaiting it does not move the file I/O off the caller's thread.
        /// </summary>
        public Task<bool> Save(string itemPath, string folder, string fileName, string data, bool appendData = false, bool useExternal = false)
        {
            return Task.FromResult(SaveSync(itemPath, folder, fileName, data, appendData, useExternal));
        }

        /// <summary>
        /// Returns true only when the bytes were written. It returns false when the file could not
        /// be resolved, preparing it threw, or the write failed. Phase one resolves and creates the
        /// file, and phase two writes it.
        /// </summary>
        public bool SaveSync(string itemPath, string folder, string fileName, string data, bool appendData = false, bool useExternal = false)
        {
            // data.OnNull() keeps the log line from throwing on null data, but the write below
            // still calls Encoding.UTF8.GetBytes(data), so a null data reaches the catch and
            // counts as a write failure.
            Log.DebugWrite($"IOHelper_Android.Save() -> Start save {fileName}, length: {data.OnNull().Length}");
            File file = null;

            try
            {
                file = GetFile(folder, fileName, useExternal);
                // GetFile returns null when no Context is available. GetFile has already tracked
                // that case, and this adds a Save-specific report.
                if (file == null)
                {
                    var errorMessage = "IOHelper_Android.Save() -> Failed: Couldn't access file " + fileName;
                    Log.DebugWrite(errorMessage);
                    TrackingHelper.TrackHandledException(new AndroidIOException(errorMessage), TrackingHelper.ExceptionSeverity.Error);
                    return false;
                }
                if (!file.Exists())
                {
                    // A failed create is reported but does not return. The write below still runs,
                    // and FileOutputStream opens the path on its own.
                    if (!file.CreateNewFile())
                    {
                        var errorMessage = "IOHelper_Android.Save() -> Failed: Couldn't create file to save " + fileName;
                        Log.DebugWrite(errorMessage);
                        TrackingHelper.TrackHandledException(new AndroidIOException(errorMessage), TrackingHelper.ExceptionSeverity.Error);
                    }
                }
            }
            catch (Exception e)
            {
                var errorMessage = $"IOHelper_Android.Save() -> Fail save {fileName}, exception: {e.Message.ToString()}";
                Log.DebugWrite(errorMessage);
                TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.Error);
                return false;
            }

            bool success = false;

            try
            {
                // appendData adds to existing content; otherwise every save replaces the whole
                // file.
                using (FileOutputStream fOut = new FileOutputStream(file, appendData))
                {
                    fOut.Write(Encoding.UTF8.GetBytes(data));
                }
                success = true;
            }
            catch (Exception e)
            {
                var errorMessage = $"IOHelper_Android.Save()-> Failed: Exception while writing {fileName}";
                // Sets the app-wide StorageSpaceErrorsHit flag on any write exception, whatever
                // its cause.
                App.StorageSpaceErrorsHit = true;
                Log.DebugWrite(errorMessage);

                // The tracked report carries the data length, the absolute path and the storage
                // choice, not the data itself.
                TrackingHelper.TrackHandledException(new AndroidIOException(errorMessage, e), new System.Collections.Generic.Dictionary<string, string>()
                {
                    { "data_length", data?.Length.ToString() },
                    { "path", file?.AbsolutePath },
                    { "use_external", useExternal.ToString() }
                }, TrackingHelper.ExceptionSeverity.Error);
            }
            finally
            {
                file?.Dispose();
            }


            Log.DebugWrite($"IOHelper_Android.Save() -> Finish save {fileName}, success: {success}");
            return success;
        }

        /// <summary>
        /// Returns the file contents as UTF-8, or an empty string when nothing could be read. An
        /// empty main file counts as a failure, so with checkBackup set, "&lt;fileName&gt;_backup"
        /// in the same folder is tried next.
        /// </summary>
        public string Load(string itemPath, string folder, string fileName, bool checkBackup = false, bool useExternal = false)
        {
            // Turns true only after a read yields at least one character, and it decides whether
            // the backup is tried.
            bool success = false;
            Exception error = null;
            var sb = new StringBuilder();
            File file = null;
            //Try load
            try
            {
                file = GetFile(folder, fileName, useExternal);
            }
            catch (Exception e)
            {
                var errorMessage = $"IOHelper_Android.Load()-> Failed: Exception while grabbing file {fileName}";
                Log.DebugWrite($"{errorMessage} {e.Message}");
                error = new AndroidIOException(errorMessage, e);
            }

            // file is null here when GetFile threw or found no Context. A missing file is not an
            // error and is not tracked; it just leaves success false.
            if (file != null && file.Exists())
            {
                // Reads in 1024-byte chunks through one decoder, so a character split between two
                // chunks is kept whole.
                byte[] bytes = new byte[1024];
                try
                {
                    using (FileInputStream fIn = new FileInputStream(file))
                    {
                        var decoder = Encoding.UTF8.GetDecoder();
                        int length;
                        // Java's InputStream.Read returns -1 at end of stream, and each pass
                        // decodes only the bytes actually read. For example, a 2500-byte file
                        // arrives as 1024, 1024 and 452 bytes.
                        while ((length = fIn.Read(bytes)) != -1)
                        {
                            var chars = new char[decoder.GetCharCount(bytes, 0, length)];
                            sb.Append(chars, 0, decoder.GetChars(bytes, 0, length, chars, 0));
                        }
                    }

                    if (sb.Length > 0)
                    {
                        success = true;
                    }
                }
                catch (Exception e)
                {
                    var errorMessage = $"IOHelper_Android.Load()-> Failed: Exception while loading {fileName}";
                    error = new AndroidIOException(errorMessage, e);
                    Log.DebugWrite($"{errorMessage} {e.Message}");
                }
                finally
                {
                    file.Dispose();
                }
            }
            // The main-file error is tracked before the backup attempt and then cleared, so the
            // second check below reports only a backup error.
            if (error != null)
            {
                TrackingHelper.TrackHandledException(error, new System.Collections.Generic.Dictionary<string, string>
                {
                    { "path", fileName },
                    { "check_backup", checkBackup.ToString() },
                    { "use_external", useExternal.ToString() }
                }, TrackingHelper.ExceptionSeverity.Error);
                error = null;
            }
            //Try backup load
            if (!success && checkBackup)
            {
                // A fresh builder, so a failed main read contributes nothing to the result.
                sb = new StringBuilder();
                // From here fileName names the backup, so the log lines and the tracked "path"
                // below refer to it.
                fileName = fileName = fileName + "_backup";
                try
                {
                    file = GetFile(folder, fileName, useExternal);
                }
                catch (Exception e)
                {
                    var errorMessage = $"IOHelper_Android.Load()-> Failed: Exception while grabbing file {fileName}";
                    error = new AndroidIOException(errorMessage, e);
                    Log.DebugWrite($"{errorMessage} {e.Message}");
                }
                if (file != null && file.Exists())
                {
                    byte[] bytes = new byte[1024];
                    try
                    {
                        using (FileInputStream fIn = new FileInputStream(file))
                        {
                            var decoder = Encoding.UTF8.GetDecoder();
                            int length;
                            while ((length = fIn.Read(bytes)) != -1)
                            {
                                var chars = new char[decoder.GetCharCount(bytes, 0, length)];
                                sb.Append(chars, 0, decoder.GetChars(bytes, 0, length, chars, 0));
                            }
                        }

                        if (sb.Length > 0)
                        {
                            success = true;
                        }
                    }
                    catch (Exception e)
                    {
                        var errorMessage = $"IOHelper_Android.Load()-> Failed: Exception while loading {fileName}";
                        error = new AndroidIOException(errorMessage, e);
                        Log.DebugWrite($"{errorMessage} {e.Message}");
                    }
                    finally
                    {
                        file.Dispose();
                    }

                }
            }
            if (error != null)
            {
                TrackingHelper.TrackHandledException(error, new System.Collections.Generic.Dictionary<string, string>
                {
                    { "path", fileName },
                    { "check_backup", checkBackup.ToString() },
                    { "use_external", useExternal.ToString() }
                }, TrackingHelper.ExceptionSeverity.Error);
            }
            // Without checkBackup, or when the main file had content, this is the main file's
            // text. After a backup attempt it is the backup's text, or empty.
            return sb.ToString();
        }

        /// <summary>
        /// Returns true only when an existing file was deleted. A missing file or an unavailable
        /// Context gives false without a report. Unlike in Save and Load, the GetFile call sits
        /// outside the try, so an exception from it reaches the caller.
        /// </summary>
        public bool Delete(string itemPath, string folder, string fileName, bool checkBackup = false, bool useExternal = false)
        {
            File file = GetFile(folder, fileName, useExternal);
            if (file == null || !file.Exists())
            {
                return false;
            }

            bool success = false;
            try
            {
                success = file.Delete();
            }
            catch (Exception e)
            {
                var errorMessage = "IOHelper_Android.Delete() -> Failed: Couldn't delete file " + fileName;
                Log.DebugWrite(errorMessage);
                TrackingHelper.TrackHandledException(new AndroidIOException(errorMessage, e), new System.Collections.Generic.Dictionary<string, string>
                {
                    { "path", file?.AbsolutePath },
                    { "check_backup", checkBackup.ToString() },
                    { "use_external", useExternal.ToString() }
                });
            }
            finally
            {
                file.Dispose();
            }

            return success;
        }

        /// <summary>
        /// Gives tracked I/O failures their own exception type, and the optional inner exception
        /// keeps the original cause.
        /// </summary>
        public class AndroidIOException : Exception
        {
            public AndroidIOException(string message, Exception innerException = null) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Builds base/folder/fileName. For example, internal storage with folder "surveys" and
        /// file "a.json" gives FilesDir/surveys/a.json, and a folder that fails IsValid puts the
        /// file directly in the base directory. The Context check runs even for external storage.
        /// The directory is created with Mkdirs before returning, but the file itself is not, and
        /// callers dispose the returned File.
        /// </summary>
        private File GetFile(string folder, string fileName, bool useExternal)
        {
            if (GetContext() == null)
            {
                var exception = "IOHelper_Android.GetFile()-> Context unavailable.";
                Log.DebugWrite(exception);
                TrackingHelper.TrackHandledException(new AndroidIOException(exception), new System.Collections.Generic.Dictionary<string, string>
                {
                    { "folder", folder },
                    { "file_name", fileName },
                    { "use_external", useExternal.ToString() }
                }, TrackingHelper.ExceptionSeverity.Error);
                return null;
            }

            File file = null;
            // The base and directory wrappers are disposed at the end of these blocks, and the
            // returned child File is a separate object.
            using (File baseFile = useExternal ? global::Android.OS.Environment.ExternalStorageDirectory : GetContext().FilesDir)
            {
                using (File directoryFile = new File($@"{baseFile.AbsolutePath}{(folder.IsValid() ? $@"/{folder}" : "" )}"))
                {
                    file = new File(directoryFile, fileName);
                    directoryFile.Mkdirs();
                }

            }

            return file;
        }

        private Context GetContext()
        {
            return context ?? MainActivity.CONTEXT;
        }

        private SurveyDbHelper GetDbHelper()
        {
            return MainActivity.RequestDbHelper(GetContext());
        }
    }
}
