// Stand-in for the Xamarin.Forms.Maps package: map geometry, the Map view with its pins, and a geocoder (Google's, asked over HTTP).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

// The map renderer (stubs/Android) sets the region its camera shows.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Android")]

namespace Xamarin.Forms.Maps
{
	public struct Position
	{
		public Position(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
		}

		public double Latitude { get; }
		public double Longitude { get; }

		public override bool Equals(object obj) => obj is Position other && other.Latitude == Latitude && other.Longitude == Longitude;
		public override int GetHashCode() => HashCode.Combine(Latitude, Longitude);
		public static bool operator ==(Position left, Position right) => left.Equals(right);
		public static bool operator !=(Position left, Position right) => !left.Equals(right);
	}

	public struct Distance
	{
		const double MetersPerMile = 1609.344;

		Distance(double meters)
		{
			Meters = meters;
		}

		internal double Meters { get; }

		public double Miles => Meters / MetersPerMile;

		public static Distance FromMeters(double meters) => new Distance(meters);

		public static Distance FromMiles(double miles) => new Distance(miles * MetersPerMile);
	}

	/// <summary>
	/// A region of the map: a centre and its height and width in degrees. Radius is half the
	/// shorter side, measured on a sphere of the earth's mean radius.
	/// </summary>
	public class MapSpan
	{
		const double EarthRadiusMeters = 6371008.8;
		static readonly double MetersPerDegree = 2 * Math.PI * EarthRadiusMeters / 360;

		public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
		{
			Center = center;
			LatitudeDegrees = Math.Min(Math.Abs(latitudeDegrees), 180);
			LongitudeDegrees = Math.Min(Math.Abs(longitudeDegrees), 360);
		}

		public Position Center { get; }
		public double LatitudeDegrees { get; }
		public double LongitudeDegrees { get; }

		// Metres per degree of longitude at the centre's latitude (kept above zero at the poles).
		static double MetersPerLongitudeDegree(double latitude) =>
			MetersPerDegree * Math.Max(Math.Cos(latitude * Math.PI / 180), 1e-6);

		public Distance Radius =>
			Distance.FromMeters(Math.Min(LatitudeDegrees * MetersPerDegree, LongitudeDegrees * MetersPerLongitudeDegree(Center.Latitude)) / 2);

		public static MapSpan FromCenterAndRadius(Position center, Distance radius) =>
			new MapSpan(center, 2 * radius.Meters / MetersPerDegree, 2 * radius.Meters / MetersPerLongitudeDegree(center.Latitude));
	}

	public enum PinType
	{
		Generic,
		Place,
		SavedPin,
		SearchResult
	}

	public class Pin
	{
		public PinType Type { get; set; }
		public Position Position { get; set; }
		public string Label { get; set; }
		public string Address { get; set; }

		public event EventHandler Clicked;
	}

	/// <summary>
	/// MoveToRegion makes the region the visible one at once (and raises the property change a
	/// renderer would); a map renderer whose camera moves sets the region it shows.
	/// </summary>
	public class Map : View
	{
		MapSpan visibleRegion;

		public Map()
		{
		}

		public Map(MapSpan region)
		{
			MoveToRegion(region);
		}

		public bool IsShowingUser { get; set; }

		public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();

		public MapSpan VisibleRegion
		{
			get { return visibleRegion; }
			private set
			{
				visibleRegion = value;
				OnPropertyChanged(nameof(VisibleRegion));
			}
		}

		public void MoveToRegion(MapSpan mapSpan)
		{
			VisibleRegion = mapSpan;
		}

		internal void SetVisibleRegion(MapSpan mapSpan)
		{
			VisibleRegion = mapSpan;
		}
	}

	/// <summary>
	/// Google's reverse geocoding at the app's Google API base URL (its setting, else
	/// maps.googleapis.com): each address as Android's Geocoder gives it, a line each for the
	/// street, the city with state and zip, and the country.
	/// </summary>
	public class Geocoder
	{
		static readonly HttpClient http = new HttpClient();

		public async Task<IEnumerable<string>> GetAddressesForPositionAsync(Position position)
		{
			string root = Plugin.Settings.CrossSettings.Current.GetValueOrDefault("google_api_base_url_key", "https://maps.googleapis.com/maps/api/");
			var answer = JsonNode.Parse(await http.GetStringAsync(root + FormattableString.Invariant($"geocode/json?latlng={position.Latitude},{position.Longitude}")));
			return answer["results"].AsArray().Select(r => ((string)r["formatted_address"]).Split(", "))
				.Select(parts => string.Join("\n", parts[0], string.Join(", ", parts[1..^1]), parts[^1])).ToList();
		}
	}
}
