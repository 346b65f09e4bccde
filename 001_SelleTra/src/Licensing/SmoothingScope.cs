/*
 * Installs Bezier blends on a Route for the scope's lifetime, smoothing small gaps and kinks at
 * the route's break stations. The constructor gathers break stations from part boundaries and
 * interior polyline vertices, tries a BezierBlend at each interior one, records joins it could not
 * blend but should flag, and assigns itself to route.RailSmoothing. PointAtStation and
 * TangentAtStation answer from the blend covering a station, or from the route otherwise. A scope
 * created while another is installed builds nothing, and only the outermost Dispose clears
 * RailSmoothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using IxteRo;

namespace Licensing
{
    internal sealed class SmoothingScope : IDisposable
    {
        private readonly Route route;
        /// <summary>
        /// Smoothing already installed when this scope was made; non-null marks a nested scope.
        /// </summary>
        private readonly SmoothingScope previous;
        private readonly List<BezierBlend> blends = new List<BezierBlend>();
        /// <summary>
        /// Interior breaks left unblended although the sides are not cleanly joined: the gap
        /// exceeds GapLimit, or the kink is within AngleLimit but not negligible. Larger corners
        /// with small gaps are not recorded.
        /// </summary>
        internal readonly List<double> ReviewStations = new List<double>();

        private static BezierBlend.BezierVector ToVector(Point3d point)
        {
            return new BezierBlend.BezierVector(point.X, point.Y, point.Z);
        }

        private static BezierBlend.BezierVector ToVector(Vector3d vector)
        {
            return new BezierBlend.BezierVector(vector.X, vector.Y, vector.Z);
        }

        /// <summary>
        /// Route tangent scaled by the DistanceScale of the part route.Part gives for the station;
        /// BezierBlend receives this tangent.
        /// </summary>
        private BezierBlend.BezierVector ScaledTangent(double station)
        {
            RoutePart part = route.Part(station, out _);
            return ToVector(route.TangentAtStation(station)) * part.DistanceScale;
        }

        private BezierBlend.BezierVector RoutePoint(double station)
        {
            return ToVector(route.PointAtStation(station));
        }

        internal SmoothingScope(Route route)
        {
            this.route = route;
            previous = route.RailSmoothing;
            // Nested scope: previous stays installed, and this one has no blends, so its Count is
            // 0.
            if (previous != null)
            {
                return;
            }
            // SortedSet orders the stations and drops duplicates, such as a part offset equal to
            // 0.
            var breaks = new SortedSet<double> { 0d, route.Length };
            double offset = 0d;
            foreach (RoutePart part in route.Parts)
            {
                breaks.Add(offset);
                if (part.Curve is Polyline polyline)
                {
                    for (int vertex = 1; vertex < polyline.NumberOfVertices - 1; vertex++)
                    {
                        // Vertex distance along the polyline is divided by DistanceScale to give
                        // route stations; ManagedMapping selects PolylineTrack's arc length
                        // instead of the polyline's own, and a reversed part counts from its far
                        // end.
                        double distance = part.ManagedMapping
                            ? new App.FieldReset.PolylineTrack(polyline).ComputeArcLength(vertex, polyline) / part.DistanceScale
                            : polyline.GetDistanceAtParameter(vertex) / part.DistanceScale;
                        breaks.Add(offset + (part.Reverse ? part.Length - distance : distance));
                    }
                }
                offset += part.Length;
            }
            double[] stations = breaks.ToArray();
            // Largest DistanceScale of any part, passed as the speed bound; an empty Parts list
            // makes Max throw.
            double tangentScale = route.Parts.Max(part => part.DistanceScale);
            for (int index = 1; index < stations.Length - 1; index++)
            {
                double station = stations[index];
                // The half window is capped at 20 and at 0.24 of the shorter neighbouring
                // interval, so adjacent windows cover under half of each interval and never
                // overlap. Example: breaks 0, 100, 200 give min(20, 24) = 20, a window of 80..120.
                // Intervals under about 20.8 give a reach below 5, which TryCreate rejects.
                double reach = Math.Min(20d, Math.Min(station - stations[index - 1], stations[index + 1] - station) * 0.24);
                BezierBlend.BezierVector tangentBefore = ScaledTangent(station - 1e-06);
                BezierBlend.BezierVector tangentAfter = ScaledTangent(station + 1e-06);
                // Each side's end point is estimated by sampling 1e-6 inside that side and
                // stepping back along its tangent by the same amount, avoiding the ambiguous route
                // point exactly at the break.
                BezierBlend.BezierVector before = ToVector(route.PointAtStation(station - 1e-06)) + tangentBefore * 1e-06;
                BezierBlend.BezierVector after = ToVector(route.PointAtStation(station + 1e-06)) - tangentAfter * 1e-06;
                BezierBlend blend = BezierBlend.TryCreate(station - reach, station, station + reach, before, after, tangentBefore, tangentAfter, RoutePoint, ScaledTangent, tangentScale);
                if (blend != null)
                {
                    blends.Add(blend);
                }
                else
                {
                    double angle = Math.Atan2(tangentBefore.Cross(tangentAfter).Length, tangentBefore.Dot(tangentAfter));
                    double gap = (after - before).Length;
                    // Uses the same gap and angle that TryCreate tested to decide whether this
                    // rejected join is recorded.
                    if (gap > BezierBlend.GapLimit || angle <= BezierBlend.AngleLimit && (gap > 1e-07 || angle >= 1e-06))
                    {
                        ReviewStations.Add(station);
                    }
                }
            }
            // Installed only after every blend is built.
            route.RailSmoothing = this;
        }

        /// <summary>
        /// Nine evenly spaced stations per blend, both ends included.
        /// </summary>
        internal IEnumerable<double> Stations
        {
            get
            {
                foreach (BezierBlend blend in blends)
                {
                    for (int step = 0; step <= 8; step++)
                    {
                        yield return blend.StartStation + (blend.EndStation - blend.StartStation) * step / 8d;
                    }
                }
            }
        }

        internal int Count
        {
            get { return blends.Count; }
        }

        internal Point3d PointAtStation(double station)
        {
            // The first blend whose closed window holds the station; windows never overlap, so at
            // most one matches.
            BezierBlend blend = blends.FirstOrDefault(candidate => station >= candidate.StartStation && station <= candidate.EndStation);
            if (blend == null)
            {
                return route.PointAtStation(station);
            }
            BezierBlend.BezierVector point = blend.PointAt(station);
            return new Point3d(point.X, point.Y, point.Z);
        }

        internal Vector3d TangentAtStation(double station)
        {
            BezierBlend blend = blends.FirstOrDefault(candidate => station >= candidate.StartStation && station <= candidate.EndStation);
            if (blend == null)
            {
                return route.TangentAtStation(station);
            }
            BezierBlend.BezierVector tangent = blend.TangentAt(station);
            // Normalised, since a blend tangent is in station units and its length varies along
            // the curve.
            return new Vector3d(tangent.X, tangent.Y, tangent.Z).GetNormal();
        }

        public void Dispose()
        {
            // Only the scope that installed the smoothing removes it, so disposing a nested scope
            // leaves the outer one active.
            if (previous == null)
            {
                route.RailSmoothing = null;
            }
        }
    }
}
