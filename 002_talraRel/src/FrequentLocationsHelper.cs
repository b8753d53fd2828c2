using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Survey.Helper;

namespace talraRel
{
    /// <summary>
    /// Finds the places a worker's positions gather around, for the summary posted to
    /// /frequentlocations.
    /// </summary>
    public static class FrequentLocationsHelper
    {
        /// <summary>
        /// Positions within this distance of a cluster's first position join that cluster.
        /// </summary>
        public const double CLUSTER_RADIUS_METERS = 200;

        /// <summary>
        /// A cluster is frequent when it holds at least this share of all positions (and at
        /// least two of them).
        /// </summary>
        public const double MIN_POSITION_SHARE = 0.05;

        public class LocationSummary
        {
            public string user_id { get; set; }
            public int position_count { get; set; }
            public List<FrequentLocation> frequent_locations { get; set; }
        }

        public class FrequentLocation
        {
            /// <summary>
            /// The mean of the cluster's positions.
            /// </summary>
            public LocationModel location { get; set; }
            public double radius_meters { get; set; }
            public int position_count { get; set; }
        }

        /// <summary>
        /// Greedy clustering: each position joins the first cluster whose seed is within
        /// CLUSTER_RADIUS_METERS, or seeds a new one. Frequent clusters are returned largest
        /// first.
        /// </summary>
        public static Task<LocationSummary> GetSummary(List<Position> positions)
        {
            return Task.Run(() =>
            {
                var valid = positions.AsNotNull().Where(x => x != null).ToList();
                var clusters = new List<List<Position>>();

                foreach (var position in valid)
                {
                    var cluster = clusters.FirstOrDefault(c => PlaceModel.FlatEarth(c[0].Latitude, c[0].Longitude, position.Latitude, position.Longitude) <= CLUSTER_RADIUS_METERS);
                    if (cluster == null)
                    {
                        clusters.Add(new List<Position> { position });
                    }
                    else
                    {
                        cluster.Add(position);
                    }
                }

                var minCount = Math.Max(2, (int)Math.Ceiling(valid.Count * MIN_POSITION_SHARE));

                return new LocationSummary
                {
                    user_id = App.User?._id,
                    position_count = valid.Count,
                    frequent_locations = clusters.Where(c => c.Count >= minCount)
                                                 .OrderByDescending(c => c.Count)
                                                 .Select(c =>
                                                 {
                                                     var latitude = c.Average(x => x.Latitude);
                                                     var longitude = c.Average(x => x.Longitude);
                                                     return new FrequentLocation
                                                     {
                                                         location = new LocationModel { latitude = latitude, longitude = longitude },
                                                         radius_meters = c.Max(x => PlaceModel.FlatEarth(latitude, longitude, x.Latitude, x.Longitude)),
                                                         position_count = c.Count
                                                     };
                                                 })
                                                 .ToList()
                };
            });
        }
    }
}
