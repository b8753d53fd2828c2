/*
 * Holds one attachment's metadata for JSON exchange, plus values computed from it. The JsonIgnore
 * flags classify the url by media type through helper extensions and are not serialized.
 * document_name builds a lowercase, underscore-joined name from the title.
 */
using System;
using Survey.Helper;
using Newtonsoft.Json;

namespace talraRel
{
    public class AttachmentModel : Model
    {
        public string _id { get; set; }
        public string url { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string store_banner { get; set; }
        public bool printing_required { get; set; }
        
        public bool is_featured { get; set; }
        /// <summary>
        /// Each media-type flag tests url.IsValid() first, so the type check only runs on a url
        /// that passes that helper; otherwise the flag is false.
        /// </summary>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public bool is_image { get { return url.IsValid() && url.isImage() ; } }
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public bool is_pdf { get { return url.IsValid() && url.isPdf() ; } }
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public bool is_video { get { return url.IsValid() && url.isVideo() ; } }
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public bool is_audio { get { return url.IsValid() && url.isAudio() ; } }
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public bool is_microsoft_doc { get { return url.IsValid() && url.isMicrosoftDoc() ; } }

        public bool is_saved_locally { get; set; }
        public string local_url { get; set; }
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public string document_name
        {
            get
            {
                // When title is null, empty or whitespace the name stays "survey_doc". Otherwise
                // the title is lowercased, passed through CleanForJS, and its spaces become
                // underscores.
                var output = "survey_doc";
                if (!String.IsNullOrWhiteSpace(title))
                {
                    output = Utilities.CleanForJS(title.ToLower()).Replace(' ', '_').Trim();
                }
                return output;
            }
        }

        public AttachmentModel()
        {
        }
    }
}
