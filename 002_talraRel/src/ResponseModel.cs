using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Linq;

namespace talraRel
{
    public class ResponseModel : Model
    {
        /// <summary>
        /// This is a client-side identifier, but whatever
        /// </summary>        
        public string _id { get; set; }

        /// <summary>
        /// Id of person to whom this response belongs to.
        /// </summary>
        public string user_id { get; set; }

        public string survey_id { get; set; }

        public string place_id { get; set; }

        public string assignment_id { get; set; }

        public string upload_method { get; set; }

        /// <summary>
        /// OBSOLETE: Presumably no one is ever going to use this again, please use assignment.status
        /// </summary>
        public string status { get; set; }

        public System.Collections.Generic.List<AnswerModel> answers { get; set; }

        public string app_version { get; set; }

        public double latitude { get; set; }

        public double longitude { get; set; }

        public double? geo_accuracy { get; set; }

        public DateTime created_at { get; set; }

        public DateTime started_at { get; set; }

        public DateTime last_answered_at { get; set; }

        public DateTime uploaded_at { get; set; }

        public List<string> media { get; set; }

        public List<GeofenceValidationEvent> geofence_events { get; set; }

        public List<TimerValidationEvent> timer_events { get; set; }

        public List<DynamicRewardModel> enabled_dynamic_rewards { get; set; }

        /// <summary>
        /// Used to check if this was uploaded in background cron thread
        /// </summary>
        public bool background_upload { get; set; }

        /// <summary>
        /// Attachments that have been removed
        /// </summary>
        public List<string> removed_survey_media { get; set; }

        /// <summary>
        /// If this response is past the geofence, but the user was backfilled, or is showing geo mock location, then
        /// this will be set with the plain text reason why
        /// </summary>
        public string location_override_reason { get; set; }

        /// <summary>
        /// Every failure is swallowed, so callers never see an archive error.
        /// </summary>
        public Task ArchiveS3(bool runAsync = true)
        {
            return Task.Run(async () =>
            {
                try
                {
                    // The timestamp to the millisecond becomes the unique part of both the file
                    // name and the storage key.
                    string upload_hash = DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-fff");

                    string sourceFile = string.Concat(this.GetType(), "_", upload_hash);
                    // Key layout is user/timestamp/s-survey_p-place_type, for example
                    // u1/2020-01-02-03-04-05-006/s-a_p-b_iSurvey.ResponseModel for user u1, survey
                    // a and place b.
                    string location = user_id + "/" + upload_hash + "/s-" + survey_id + "_p-" + place_id + "_" + this.GetType();

                    // Archives a clone, so later edits to this response do not change what is
                    // uploaded.
                    await App.ArchiveResponses.ArchiveS3(new S3ArchiveModel(Utilities.Clone(this), location));

                    if (runAsync)
                    {
                        // Both branches save asynchronously; runAsync only changes the task name.
                        await Save(runAsync, false, sourceFile, "archive_s3");
                    }
                    else
                    {
                        await Save(runAsync: true, archive: false, sourceFile: sourceFile, task_identifier: "archive_s3_sync");
                    }
                }
                catch { }
            });
        }

        public Task Archive(bool runAsync, bool archive, string sourceFile = null) => Save(runAsync, archive, sourceFile ?? local_archive_file_name, "archive");

        /// <summary>
        /// local_archive_file_name - the prefix of the quickly created file name
        /// Updating this won't change the working name of the file (although making it more descriptive seems like a good idea)
        /// </summary>
        /// <value>The local archive file name.</value>
        [JsonIgnore]
        public string local_archive_file_name
        {
            // Empty ids are left out, so a response with only a survey id gives
            // type_archive_response_s-id.
            get
            {
                string archive = this.GetType() + "_archive_response";
                if (!String.IsNullOrEmpty(this.survey_id))
                    archive += "_s-" + this.survey_id;
                if (!String.IsNullOrEmpty(this.place_id))
                    archive += "_p-" + this.place_id;
                if (!String.IsNullOrEmpty(this.assignment_id))
                    archive += "_a-" + this.assignment_id;
                return archive;
            }
        }
    }
}
