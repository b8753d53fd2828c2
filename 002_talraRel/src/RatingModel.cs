/*
 * Holds one named rating with an integer value, a description and a show flag.
 */
namespace talraRel
{
    public class RatingModel
    {
        public string name { get; set; }
        public int value { get; set; }
        public string description { get; set; }
        public bool show { get; set; }
    }
}
