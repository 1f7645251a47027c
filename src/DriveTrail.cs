using System;
using System.Collections.Generic;

namespace SelectOR
{
    /// <summary>
    /// Rolling GPS drive trail that starts empty. Points are added only when more
    /// than 8 m from the previous one; past 12000 they are thinned to ~6000 while
    /// keeping the newest 2000-point tail at full detail, so memory is bounded.
    /// </summary>
    public sealed class DriveTrail
    {
        public readonly List<(double Lat, double Lon)> Points = new List<(double, double)>();
        public const int MaxPoints = 12000;
        public const int KeepRecent = 2000;

        public void Clear()
        {
            Points.Clear();
        }

        public bool Add(double lat, double lon)
        {
            if (Points.Count > 0)
            {
                var last = Points[Points.Count - 1];
                // Moves of 8 m or less are rejected, so consecutive points are never duplicates.
                if (Meters(last, (lat, lon)) <= 8)
                    return false;
            }
            Points.Add((lat, lon));
            if (Points.Count > MaxPoints)
                Thin();
            return true;
        }

        private void Thin()
        {
            int thinned = Points.Count - KeepRecent;
            double total = 0;
            for (int i = 1; i <= thinned; i++)
                total += Meters(Points[i - 1], Points[i]);
            // Spacing is the thinned stretch's length over 6000, so about 6000 older points
            // survive beside the 2000-point tail. For example, 60 km gives a 10 m step.
            double step = total / (MaxPoints / 2.0);
            var kept = new List<(double, double)>(MaxPoints);
            kept.Add(Points[0]);
            double acc = 0;
            for (int i = 1; i < thinned; i++)
            {
                acc += Meters(Points[i - 1], Points[i]);
                // Distance is counted along the path since the last kept point, not straight-line,
                // and leftover distance is discarded on each keep.
                if (acc >= step) { kept.Add(Points[i]); acc = 0; }
            }
            // The newest KeepRecent points are copied unchanged, so the latest stretch keeps full
            // detail.
            kept.AddRange(Points.GetRange(thinned, KeepRecent));
            Points.Clear();
            Points.AddRange(kept);
        }

        private static double Meters((double Lat, double Lon) a, (double Lat, double Lon) b)
        {
            // Haversine great-circle distance on a sphere with mean Earth radius in metres.
            const double r = 6371000.0;
            double dLat = (b.Lat - a.Lat) * Math.PI / 180.0, dLon = (b.Lon - a.Lon) * Math.PI / 180.0;
            double lat1r = a.Lat * Math.PI / 180.0, lat2r = b.Lat * Math.PI / 180.0;
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1r) * Math.Cos(lat2r) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return r * 2 * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1 - h));
        }
    }
}
