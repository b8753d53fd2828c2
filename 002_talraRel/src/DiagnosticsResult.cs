/*
 * Derives the counts and the total size from file_summaries on every read; nothing is cached.
 */
using System.Collections.Generic;
using System.Linq;
using Survey.Helper;

namespace talraRel
{
    /// <summary>
    /// Outcome of a diagnostics upload; the counts are taken from file_summaries.
    /// </summary>
    public class DiagnosticsResult
    {
        public List<FileSummary> file_summaries { get; set; }

        /// <summary>
        /// Counts null entries too, unlike the others: with [uploaded, null, not found] this gives
        /// 3, while uploaded_files and not_found_files give 1 each.
        /// </summary>
        public int total_files => file_summaries.AsNotNull().Count();

        public double total_size_megabytes => file_summaries.AsNotNull().Where(x => x != null).Sum(x => x.size_megabytes);

        public int uploaded_files => file_summaries.AsNotNull().Count(x => x != null && x.is_uploaded);

        public int error_files => file_summaries.AsNotNull().Count(x => x != null && x.is_not_uploaded);

        public int not_found_files => file_summaries.AsNotNull().Count(x => x != null && x.is_not_found);
    }
}
