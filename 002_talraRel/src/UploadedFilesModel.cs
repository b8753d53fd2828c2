/*
 * Pairs a list of uploaded file strings with one free-text comment.
 */
using System.Collections.Generic;

namespace talraRel
{
    public class UploadedFilesModel
    {
        public List<string> uploaded_files { get; set; }
        public string comments { get; set; }
    }
}
