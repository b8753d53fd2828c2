// Stand-in for the Xamarin.Forms.Maps package: map geometry, the Map view with its pins, and a geocoder.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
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

	/// <summary>No geocoding service is reachable here: every position answers no address.</summary>
	public class Geocoder
	{
		public Task<IEnumerable<string>> GetAddressesForPositionAsync(Position position) =>
			Task.FromResult(Enumerable.Empty<string>());
	}
}
