/*
 * Groups five feature switches for camera use and store views, each false until set.
 */
namespace talraRel
{
    public class DefaultAppSettings
    {
        public bool use_multi_camera { get; set; }
        public bool enable_store_view_claim { get; set; }
        public bool enable_store_view_recommended { get; set; }
        public bool enable_store_view_all { get; set; }
        public bool enable_favorite_stores { get; set; }
    }
}
