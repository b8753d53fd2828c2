/*
 * Queues S3 uploads of survey responses keyed by survey, place and assignment, uploads the whole
 * queue when the API reports a connection, and then calls Save on the queue model.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Survey.Helper;
namespace talraRel
{
	public class S3ArchiveModel{
		public ResponseModel response{ get; set;}
		public string S3Path { get; set; }
		public S3ArchiveModel (ResponseModel r, string path)
		{
			response = r;
			S3Path = path;
		}
	}

	public class S3ArchiveResponseListModel : Model
	{
		public Dictionary<string, S3ArchiveModel> archiveResponsesDictionary { get; set; }
		public S3ArchiveResponseListModel ()
		{
			archiveResponsesDictionary = new Dictionary<string, S3ArchiveModel> ();
		}

		public async Task ArchiveS3(S3ArchiveModel response){
			// For survey S, place P and assignment A the key is "S_P_A"; archiving the same triple
			// again replaces the queued entry, so only the latest copy is uploaded.
			var key = response?.response?.survey_id+"_"+Utilities.OnNull(response?.response?.place_id,"")+"_"+Utilities.OnNull(response?.response?.assignment_id,"");

			if (archiveResponsesDictionary == null)
				archiveResponsesDictionary = new Dictionary<string, S3ArchiveModel> ();
			if (archiveResponsesDictionary.ContainsKey (key))
				archiveResponsesDictionary.Remove (key);
			archiveResponsesDictionary.Add (key, response);
			if (await App.Api.IsConnected ()) {
				// Any upload exception leaves the dictionary in place for the next call, including
				// entries already sent before the failure.
				try{
					foreach(var r in archiveResponsesDictionary){
						await S3Utilities.UploadObject (r.Value.S3Path,r.Value.response);
					}
					archiveResponsesDictionary = new Dictionary<string, S3ArchiveModel> ();
				}catch{

				}


			}
			// Runs whether or not the uploads happened or succeeded.
			await Save(true, false, null, "archive_s3_rl");
		}
	}
}
