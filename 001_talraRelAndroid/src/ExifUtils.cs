/*
 * Writes GPS position, timestamp, device model, a caller-supplied Make string and orientation
 * values into an Android ExifInterface. The Attach methods are extension methods that only set
 * attributes on the passed object, so the caller must save the ExifInterface afterwards for
 * anything to reach the file. AttachGeo finds a position through a chain of fallbacks and hands
 * each coordinate to ConvertGeo, which produces the rational degrees/minutes/seconds string. The
 * two rotation helpers map rotations to orientation strings.
 */
using System;
using Android.Content;
using Android.Locations;
using Android.Media;
using Android.OS;

namespace talraRel.Android
{
    public static class ExifUtils
    {
        /// <summary>
        /// Picks coordinates in three steps, moving on while both are still 0: the app's current
        /// App.Position, then the last known location of the best enabled fine-accuracy provider,
        /// then the last coordinates saved in Settings. A real fix at exactly 0,0 is therefore
        /// treated as missing. Attributes are written even if every source fails.
        /// </summary>
        public static void AttachGeo(this ExifInterface exif)
        {
            double latitude = App.Position == null ? 0d : App.Position.Latitude;
            double longitude = App.Position == null ? 0d : App.Position.Longitude;

            // A null App.Position leaves both values at 0, which sends control into this platform
            // lookup.
            if (latitude == 0d && longitude == 0d)
            {
                var locationManager = (LocationManager)MainActivity.CONTEXT?.GetSystemService(Context.LocationService);
                if (locationManager != null)
                {
                    Criteria locationCriteria = new Criteria();
                    locationCriteria.Accuracy = Accuracy.Fine;
                    // Passing true restricts the choice to enabled providers; an empty or null
                    // result skips the lookup.
                    string provider = locationManager.GetBestProvider(locationCriteria, true);
                    if (!string.IsNullOrEmpty(provider))
                    {
                        var lastLocation = locationManager.GetLastKnownLocation(provider);
                        if (lastLocation != null)
                        {
                            latitude = lastLocation.Latitude;
                            longitude = lastLocation.Longitude;
                        }
                    }
                }
            }

            if (latitude == 0d && longitude == 0d)
            {
                latitude = talraRel.Helpers.Settings.LastLatitude;
                longitude = talraRel.Helpers.Settings.LastLongitude;
            }

            // ConvertGeo writes only the absolute value, so the hemisphere is carried by these Ref
            // tags alone; for example, -33.9 becomes "S".
            string latitudeRef = latitude < 0d ? "S" : "N";
            string longitudeRef = longitude < 0d ? "W" : "E";

            exif.SetAttribute("GPSLatitude", ConvertGeo(latitude));
            exif.SetAttribute("GPSLatitudeRef", latitudeRef);
            exif.SetAttribute("GPSLongitude", ConvertGeo(longitude));
            exif.SetAttribute("GPSLongitudeRef", longitudeRef);
        }

        /// <summary>
        /// Maps 90, 270 and 180 to "6", "8" and "3"; any other value, including 0 or negative
        /// angles such as -90, falls to "1".
        /// </summary>
        public static string FromRotationDegrees(int degrees)
        {
            switch (degrees)
            {
                case 90:
                    return "6";
                case 270:
                    return "8";
                case 180:
                    return "3";
                default:
                    return "1";
            }
        }

        /// <summary>
        /// Same mapping as FromRotationDegrees, keyed by the Vision frame rotation enum instead of
        /// an integer.
        /// </summary>
        public static string FromFrameRotation(global::Android.Gms.Vision.FrameRotation frameRotation)
        {
            switch (frameRotation)
            {
                case global::Android.Gms.Vision.FrameRotation.Rotation90:
                    return "6";
                case global::Android.Gms.Vision.FrameRotation.Rotation270:
                    return "8";
                case global::Android.Gms.Vision.FrameRotation.Rotation180:
                    return "3";
                default:
                    return "1";
            }
        }

        public static void AttachDateTime(this ExifInterface exif)
        {
            // Uses device local time in the colon-separated date layout, not UTC.
            exif.SetAttribute("DateTime", DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss"));
        }

        public static void AttachModel(this ExifInterface exif)
        {
            exif.SetAttribute("Model", string.Format("{0} {1}", Build.Manufacturer, Build.Model));
        }

        public static void AttachMake(this ExifInterface exif, string tag)
        {
            exif.SetAttribute("Make", tag);
        }

        /// <summary>
        /// Splits the absolute value into whole degrees, whole minutes and thousandths of a second.
        /// For 12.345: degrees 12, remainder 0.345*60 = 20.7 gives minutes 20, then 0.7*60 = 42
        /// gives seconds 42000, producing roughly "12/1,20/1,42000/1000," (floating-point rounding
        /// can shift the last digits).
        /// </summary>
        private static string ConvertGeo(double geoValue)
        {
            geoValue = Math.Abs(geoValue);

            int degrees = (int)geoValue;
            geoValue = geoValue * 60d - degrees * 60d;

            int minutes = (int)geoValue;
            geoValue = geoValue * 60d - minutes * 60d;

            // Truncation rather than rounding keeps three decimal places of seconds under the
            // /1000 denominator.
            int seconds = (int)(geoValue * 1000d);

            return string.Format("{0}/1,{1}/1,{2}/1000,", degrees, minutes, seconds);
        }
    }
}
