/*
 * Holds a user's old and new email address, plus a success flag and message describing how the
 * change went.
 */
namespace talraRel
{
    public class UserEmailUpdateModel
    {
        public string user_id { get; set; }
        public string new_email { get; set; }
        public string old_email { get; set; }

        public bool success { get; set; }
        public string message { get; set; }
    }
}
