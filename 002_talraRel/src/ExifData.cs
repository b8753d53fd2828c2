/*
 * Holds only string values, with no logic: coordinates and altitude each have a separate reference
 * field, next to device, camera, date, orientation and size fields.
 */
namespace talraRel
{
    public class ExifData
    {
        public string device_os { get; set; }
		public string orientation { get; set; }
		public string date { get; set; }
		public string latitude { get; set; }
		public string latitudeRef { get; set; }
		public string longitude { get; set; }
		public string longitudeRef { get; set; }
		public string make { get; set; }
		public string model { get; set; }
		public string altitude { get; set; }
		public string altitudeRef { get; set; }
		public string width { get; set; }
		public string height { get; set; }
	}
}
