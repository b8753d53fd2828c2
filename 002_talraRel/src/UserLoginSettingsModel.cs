/*
 * Holds one boolean login setting named a_c_e, which is false until set.
 */
namespace talraRel
{
    public class UserLoginSettingsModel
    {
        public bool a_c_e { get; set; }
    }
}
