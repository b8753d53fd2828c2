/*
 * Pairs an image or video path with a question id and a camera flag.
 */
namespace talraRel
{
    public class PendingMedia
    {
        public string image_path { get; set; }
        public string video_path { get; set; }

        public string question_id { get; set; }
        public bool captured_using_camera { get; set; }
    }
}
