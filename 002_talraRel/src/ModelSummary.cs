/*
 * Summarizes a list of files: counts, upload outcomes, total sizes and image or video breakdowns,
 * all computed from files on each read. The static GenerateCacheSummary lists the files in local
 * storage through PCLStorage and drops those already named by the given summaries. It returns the
 * rest in a summary titled "Cached Files".
 */
using PCLStorage;
using Survey.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace talraRel
{
    public class ModelSummary
    {
        public string title{ get; set; }
        public string subtitle { get; set; }
        public string survey_id { get; set; }
        public string place_id { get; set; }
        public Model source { get; set; }

        public int file_count
        {
            get
            {
                if(files == null)
                {
                    return 0;
                }

                return Convert.ToInt32(files.Count);
            }
        }

        public int missing_file_count
        {
            get
            {
                if(files == null)
                {
                    return 0;
                }

                return files.ToList().Count(file => file.is_not_found);
            }
        }

        /// <summary>
        /// The fraction of files not found, from 0 to 1: 3 missing of 12 gives 0.25. The early
        /// return covers the case where nothing is missing, and any missing file means file_count
        /// is at least 1, so the division cannot be by zero.
        /// </summary>
        public float missing_file_percentage
        {
            get
            {
                int missingFileCount = missing_file_count;
                if(missingFileCount <= 0 )
                {
                    return 0;
                }
                return (float)missingFileCount / (float)file_count;
            }
        }

        /// <summary>
        /// Null entries are skipped, and each file adds the size its FileSummary reports.
        /// </summary>
        public double total_megabytes 
        { 
            get 
            {
                double megabytes = 0;          
                foreach (FileSummary existingFile in files.AsNotNull())
                {
                    if (existingFile != null)
                    {
                        megabytes += existingFile.size_megabytes;
                    }
                }

                return megabytes;
            }
        }

        /// <summary>
        /// True when every file counts as uploaded, and also when there are no files, since 0
        /// equals 0. A null entry counts toward file_count but never toward upload_success_count,
        /// so it keeps this false.
        /// </summary>
        public bool is_uploaded
        {
            get
            {
                return upload_success_count == file_count ? true : false;
            }
        }

        public int upload_success_count
        {
            get
            {
                if(files.AsNotNull().HasItems())
                {
                    return files.ToList().Count(file => file != null && file.is_uploaded);
                }
                return 0;
            }
        }

        public int upload_missing_count
        {
            get
            {
                if (files.AsNotNull().HasItems())
                {
                    return files.ToList().Count(file => file != null && file.is_not_found);
                }
                return 0;
            }
        }

        public int upload_failed_count
        {
            get
            {
                if (files.AsNotNull().HasItems())
                {
                    return files.Count(file => file != null && file.is_not_uploaded);
                }
                return 0;
            }
        }

        public int image_count
        {
            get
            {
                if (files.AsNotNull().HasItems())
                {
                    // File types are matched exactly and case-sensitively against "image", and
                    // likewise against "video" below.
                    return files.Count(file => file != null && file.file_type.Equals("image"));
                }
                return 0;
            }
        }

        public double image_megabytes 
        {
            get
            {
                double megabytes = 0;          
                foreach (FileSummary existingFile in files.AsNotNull())
                {
                    if (existingFile != null && existingFile.file_type.Equals("image"))
                    {
                        megabytes += existingFile.size_megabytes;
                    }
                }

                return megabytes;
            }
        }

        public int video_count
        {
            get
            {
                if (files.AsNotNull().HasItems())
                {
                    return files.Where(file => file != null && file.file_type.Equals("video")).ToList().Count;
                }
                return 0;
            }
        }

        public double video_megabytes 
        {
            get
            {
                double megabytes = 0;          
                foreach (FileSummary existingFile in files.AsNotNull())
                {
                    if (existingFile != null && existingFile.file_type.Equals("video"))
                    {
                        megabytes += existingFile.size_megabytes;
                    }
                }

                return megabytes;
            }
        }

        public List<FileSummary> files{ get; set; }

        /// <summary>
        /// A null filter leaves filterNames empty, so every listed storage file ends up in the
        /// summary.
        /// </summary>
        public static async Task<ModelSummary> GenerateCacheSummary(List<ModelSummary> filter = null)
        {
            ModelSummary summary = new ModelSummary(){ title = "Cached Files" };
            List<string> filterNames = new List<string>();
            foreach( ModelSummary objectSummary in filter.AsNotNull() )
            {
                if (objectSummary != null && objectSummary.files.AsNotNull().HasItems() )
                {
                    foreach (FileSummary fileSummary in objectSummary.files)
                    {
                        if (fileSummary != null)
                        {
                            filterNames.Add(fileSummary.local_path);
                        }
                    }
                }
            }
            var properties = S3Utilities.SafeFilter(await FileSystem.Current.LocalStorage.GetFilesAsync());
            // A storage file is left out only when its Name exactly equals one of the collected
            // local_path strings.
            var remainingProperties = properties.Where( file => !filterNames.Contains(file.Name)).ToList();
            var addedProperties = new List<FileSummary>();
            foreach( IFile property in remainingProperties)
            {
                // Each remaining storage file becomes one FileSummary entry in the returned
                // summary.
                addedProperties.Add(S3Utilities.GetFileSummary(property));
            }
            summary.files = addedProperties;
            return summary;
        }
    }
}
