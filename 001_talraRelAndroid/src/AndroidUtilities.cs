/*
 * Extension helpers that convert between Android, Java and Xamarin.Forms types: location fixes and
 * positions, colors, dates, map regions and rectangles. Dates and location times travel as
 * milliseconds since the Unix epoch (UTC). The methods in each pair are written as inverses of
 * each other, for example ToJavaDateUtc and ToDateTimeUtc. The remaining helpers capitalize a
 * string, test whether a cursor has a column and test whether a URI comes from the downloads
 * documents provider.
 */
using Android.Gms.Maps.Model;
using Android.Locations;
using Android.OS;
using Java.Util;
using System;
using Xamarin.Forms.Maps;
using Xamarin.Forms;
using IOPath = System.IO.Path;
using Environment = Android.OS.Environment;
using Android.Content;
using Android.Provider;
using Android.Net;
using Android.Database;
using Android.Runtime;
using Android.Gms.Maps;

using static talraRel.ExtendedMap;
using Android.Graphics;
using Android.App;

namespace talraRel.Android
{
    public static class AndroidUtilities
	{
		public static string capitalize(string s)
		{
			// Null and empty input both give an empty string rather than null.
			if (s == null || s.Length == 0) {
				return "";
			}
			char first = s[0];
			if (Char.IsUpper(first)) {
				return s;
			} else {
				// Only the first character changes, so "survey" becomes "Survey" and "sURVEY"
				// becomes "SURVEY".
				return Char.ToUpperInvariant(first) + s.Substring(1);
			}
		}

		//these two give at their barest Lat, Long and Cooridinate (Position type)
		public static Position ToFormsPosition(this global::Android.Locations.Location location)
		{
			DateTime timestamp = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
			// Location.Time is milliseconds since the epoch, so a Time of 1500 gives the epoch
			// plus 1.5 seconds.
			timestamp = timestamp.AddMilliseconds(location.Time);

			//get the dateTime to utc I guess("You should immediately convert all your dates and times to UTC via ToUniversalTime as soon as they are acquired.")
			timestamp = timestamp.ToUniversalTime();

			//get the DateTimeOffset
			DateTimeOffset dateTimeOffset = new DateTimeOffset(timestamp);

			// The mock flag is read only on API level 18 and above; on older devices it stays
			// false.
			bool isMock = false;

			//checking SDK Level is >= 18 here to see if mock
			if ((int)Build.VERSION.SdkInt >= 18)
				isMock = location.IsFromMockProvider;

			Position position = new Position
			{
				Latitude = location.Latitude,
				Longitude = location.Longitude,
				Altitude = location.Altitude,
				Accuracy = Convert.ToDouble(location.Accuracy),
				Timestamp = dateTimeOffset,
				IsMock = isMock
			};

			return position;
		}

		public static global::Android.Graphics.Color ToAndroidColor(this Xamarin.Forms.Color color)
		{
			// Each channel is scaled from the 0–1 range to 0–255. Convert.ToInt16 rounds half to
			// even, so 0.5 becomes 127.5 and then 128.
			int r = Convert.ToInt16(color.R * 255d);
			int g = Convert.ToInt16(color.G * 255d);
			int b = Convert.ToInt16(color.B * 255d);
			int a = Convert.ToInt16(color.A * 255d);
			// Alpha is passed last, after red, green and blue.
			global::Android.Graphics.Color androidColor = new global::Android.Graphics.Color(r, g, b, a);

			return androidColor;
		}

		public static global::Android.Locations.Location ToAndroidPosition(this Position position)
		{
			DateTime timestamp = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
			// This is the inverse of ToFormsPosition: the offset from the epoch becomes the Java
			// millisecond time.
			long baseTime = Convert.ToInt64((position.Timestamp - timestamp).TotalMilliseconds);
			global::Android.Locations.Location location = new global::Android.Locations.Location(string.Empty)
			{
				// Altitude.Value requires the position to carry an altitude, because reading Value
				// on an empty nullable throws.
				Latitude = position.Latitude,
				Longitude = position.Longitude,
				Altitude = position.Altitude.Value,
				Accuracy = Convert.ToSingle(position.Accuracy),
				Time = baseTime
			};

			return location;
		}

		public static global::Android.Gms.Maps.Model.LatLng ToAndroidMapsLatLng(this Position position)
		{
			// A null position maps to latitude 0 and longitude 0 instead of throwing.
			return new global::Android.Gms.Maps.Model.LatLng(position?.Latitude ?? 0d, position?.Longitude ?? 0d);
		}

		//All this does is set up the calendar class by wiring up the mills since the epoc date, This seems unnecessarily
		//convoluted, but whatever
		public static Java.Util.Date ToJavaDateLocal(this DateTime dateTime)
		{
			var epochTime = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
			// A local or unspecified time is converted to UTC first, so the millisecond count is
			// always epoch-based.
			long javaTime = Convert.ToInt64((dateTime.ToUniversalTime() - epochTime).TotalMilliseconds);

			var calendar = Java.Util.Calendar.Instance;

			calendar.TimeInMillis = javaTime;
			return calendar.Time;
		}


		public static DateTime ToDateTimeUtc(this Java.Util.Date javaDate)
		{
			var epochTime = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
			// The result has Kind Utc, which matches the instant written by ToJavaDateUtc.
			return epochTime.AddMilliseconds(javaDate.Time);
		}


		public static Java.Util.Date ToJavaDateUtc(this DateTime dateTime)
		{
			DateTime epochTime = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
			long javaTime = Convert.ToInt64((dateTime.ToUniversalTime() - epochTime).TotalMilliseconds);
			return new Java.Util.Date(javaTime);
		}

		public static bool IsDownloadsDocument(this global::Android.Net.Uri uri)
		{
			// Null input returns false; a match needs both the content scheme and the downloads
			// authority.
			return uri != null &&
				 uri.Scheme == "content" &&
				 uri.Authority == "com.android.providers.downloads.documents";
		}

		public static bool Contains(this ICursor cursor, string columnName)
		{
			if (cursor == null)
				return false;

			// GetColumnIndex returns -1 when the column is absent, so any negative value means
			// "not present".
			if (cursor.GetColumnIndex(columnName) < 0)
				return false;

			return true;
		}

		public static MapBounds ToMapBounds(this global::Android.Gms.Maps.Model.VisibleRegion visibleRegion)
		{
			// The far-right corner becomes NorthEast and the near-left corner becomes SouthWest.
			var farRight = visibleRegion.FarRight.ToFormsPosition();
			var nearLeft = visibleRegion.NearLeft.ToFormsPosition();
			return new MapBounds { NorthEast = farRight, SouthWest = nearLeft };
		}

		public static Xamarin.Forms.Maps.Position ToFormsPosition(this LatLng latLng)
		{
			return new Xamarin.Forms.Maps.Position(latLng.Latitude, latLng.Longitude);
		}

		public static Rectangle ToFormsRectangle(this global::Android.Graphics.Rect androidRectangle)
		{
			// Rect stores four edges, while Rectangle takes an origin plus a size, so the width
			// and height are computed.
			return new Rectangle(androidRectangle.Left, androidRectangle.Top, androidRectangle.Width(), androidRectangle.Height());
		}
	}
}
