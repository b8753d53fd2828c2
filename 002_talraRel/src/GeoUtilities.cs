using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using static talraRel.HtmlCacheUtilities;
using System.Reflection;
using System.Linq;
using System.Text.RegularExpressions;

namespace talraRel
{
    /// <summary>
    /// Exception carrying a GeolocationError; both constructors reject values outside the enum, so
    /// Error always holds a defined member.
    /// </summary>
    public class GeolocationException : Exception
    {
        /// <summary>
        /// Create a new <see cref="GeolocationException" /> with the specified error.
        /// </summary>
        /// <param name="error">A GeolocationError.</param>
        /// <exception cref="ArgumentException">Thrown if error is not a valid <see cref="GeolocationError" /> value.</exception>
        public GeolocationException(GeolocationError error)
            : base(String.Concat("A geolocation error occured: ", error))
        {
            // The base message is built before this check runs, so an undefined value still
            // reaches the message text before the ArgumentException is thrown.
            if (!Enum.IsDefined(typeof(GeolocationError), error))
                throw new ArgumentException("error is not a valid GelocationError member", "error");

            Error = error;
        }

        /// <summary>
        /// Create a new <see cref="GeolocationException" /> with the specified error and reason.
        /// </summary>
        /// <param name="error">A GeolocationError.</param>
        /// <param name="innerException">An exception used to indicate the problem</param>
        /// <exception cref="ArgumentException">Thrown if error is not a valid <see cref="GeolocationError" /> value.</exception>
        public GeolocationException(GeolocationError error, Exception innerException)
            : base(String.Concat("A geolocation error occured: ", error), innerException)
        {
            if (!Enum.IsDefined(typeof(GeolocationError), error))
                throw new ArgumentException("error is not a valid GelocationError member", "error");

            Error = error;
        }

        /// <summary>
        /// The reason that caused the Exception to be thrown.
        /// </summary>
        public GeolocationError Error { get; private set; }
    }

    /// <summary>
    /// The position error event parameters.
    /// </summary>
    public class PositionErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Create a new <see cref="PositionErrorEventArgs" />.
        /// </summary>
        /// <param name="error">GeolocationError value.</param>
        public PositionErrorEventArgs(GeolocationError error)
        {
            Error = error;
        }

        /// <summary>
        /// Get the error type.
        /// </summary>
        public GeolocationError Error { get; private set; }
    }

	public static class GeoUtilities
	{
        /// <summary>
        /// Returns an empty GeoModel (zip null, country UnitedStates) when there is no position, no
        /// address, or the geocoder throws; callers cannot tell those cases apart.
        /// </summary>
        public static async Task<GeoModel> GetLocalGeoAsync()
        {
            GeoModel geo = new GeoModel();
			if (App.Position != null)
			{
				Xamarin.Forms.Maps.Geocoder geocoder = new Xamarin.Forms.Maps.Geocoder();
				string address = null;
				try
				{
					// Only the first address string returned by the geocoder is examined.
					address = (await geocoder.GetAddressesForPositionAsync(new Xamarin.Forms.Maps.Position(App.Position.Latitude, App.Position.Longitude))).FirstOrDefault();
				}
				catch (Exception e)
				{
					Log.Write("Error with geo resolution: {0}", e.Message);
					return geo;
				}
				if (address != null)
				{
					// Any address not ending in "Canada" is treated as United States, including
					// addresses from other countries.
					if (address.EndsWith("Canada"))
					{
						geo.country = Country.Canada;
					}
					else
					{
						geo.country = Country.UnitedStates;
					}
					// Five digits with an optional four-digit extension, bounded by whitespace on
					// both sides, e.g. " 90210-1234 ". A code at the very end of the string has no
					// trailing space and is not matched.
					MatchCollection zipMatches = Regex.Matches(address, @"\s\d{5}([\-\s]?\d{4})?\s");
					int index = 0;
					foreach (Match match in zipMatches)
					{
						index++;
						// Keeps only the last match, so a street number like " 12345 " earlier in
						// the address loses to the later postal code.
						if (index == zipMatches.Count)
						{
							geo.zip = match.Value.Trim();
						}
					}
					// Runs after the US search, so for Canadian addresses a matching Canadian code
					// overwrites any five-digit match; if none matches, the US result stays.
					if (address.EndsWith("Canada"))
					{
						// Letter-digit-letter, optional space, digit-letter-digit, whitespace on
						// both sides, e.g. " K1A 0B1 ".
						MatchCollection caZipMatches = Regex.Matches(address, @"\s[A-Za-z][0-9][A-Za-z] ?[0-9][A-Za-z][0-9]\s");
						int caIndex = 0;
						foreach (Match match in caZipMatches)
						{
							caIndex++;
							if (caIndex == caZipMatches.Count)
							{
								geo.zip = match.Value.Trim();
							}
						}
					}
				}
			}
            return geo;
        }

        public enum Country
        {
            UnitedStates   = 0,
            Canada       = 1
        }

        public class GeoModel
        {
            public string zip;
            public Country country;
        }
	}
}
