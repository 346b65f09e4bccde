/*
 * Chooses the stations (distances along the plan run line) where rail sections are taken.
 * RegularStations uses surveyed straight-polyline stations when available. Otherwise it merges
 * plan boundaries, marker changes, smoothing stations, evenly spaced step sections and landing
 * samples. Stations adds profile polyline vertices and clips the set to the profile's range. The
 * Refine methods bisect spans until chord and tangent deviations are within limits, and throw
 * ArgumentException past their depth or count caps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.FieldReset;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using UiText;

namespace SelleTra
{
    public static class RailSampling
    {
        /// <summary>
        /// Largest allowed vertical gap between a profile span's midpoint and its chord, used by
        /// RefineProfileSpan.
        /// </summary>
        public const double ChordTolerance = 0.5;
        /// <summary>
        /// 2° in radians, the tangent turn allowed in landing and profile spans; AngleLimit below
        /// allows 5° in plan spans.
        /// </summary>
        public const double DevelopedAngleLimit = 2 * Math.PI / 180;
        public const double AngleLimit = 5 * Math.PI / 180;

        /// <summary>
        /// Returns 0, the plan length and each marker change distance, sorted, with duplicates
        /// kept.
        /// </summary>
        public static List<double> PlanBoundaries(Model m) =>
            new[] { 0.0, m.Plan.Length }.Concat(RouteMarkers.Changes(m).Select(d => d.Item1))
                .OrderBy(d => d).ToList();

        /// <summary>
        /// Samples only steps flagged Landing, not FFLTread, of a kind other than
        /// StringTable.GetCachedString420(), and longer than 0.001. Each such span is cut at
        /// interior plan boundaries, ignoring any within 0.001 of its ends. For example, a step
        /// from 1000 to 2000 with a boundary at 1500 is refined as 1000–1500 and then 1500–2000.
        /// </summary>
        internal static IEnumerable<double> SampleLandingPlan(Model model)
        {
            SortedSet<double> running = new SortedSet<double>();
            List<double> property = PlanBoundaries(model);
            double used = 0;
            foreach (var j in model.Steps)
            {
                double end = used + j.Length;
                if (j.Landing && !j.FFLTread && j.Kind != StringTable.GetCachedString420() && j.Length > 0.001)
                {
                    double start = used;
                    foreach (double point in property.Where(e => e > used + 0.001 && e < end - 0.001)
                        .Concat(new[] { end }))
                    {
                        running.Add(start);
                        running.Add(point);
                        RefineLandingSpan(model, start, point, model.Plan.At(start), model.Plan.At(point), running, 0);
                        start = point;
                    }
                }
                used = end;
            }
            return running;
        }

        /// <summary>
        /// Bisects when the plan midpoint lies more than 0.1 from the chord midpoint, or when the
        /// end tangents differ by more than DevelopedAngleLimit. Tangents are sampled min(0.001, 1%
        /// of span) inside each end. The end points are passed down so they are not recomputed.
        /// </summary>
        static void RefineLandingSpan(Model model, double from, double to, Point3d pa, Point3d pb, SortedSet<double> stations, int depth)
        {
            double middle = (from + to) / 2;
            Point3d mid = model.Plan.At(middle);
            double step = Math.Min(0.001, (to - from) * 0.01);
            Vector3d tangentA = model.Plan.Tangent(from + step);
            Vector3d tangentB = model.Plan.Tangent(to - step);
            bool split = mid.DistanceTo(pa + (pb - pa) * 0.5) > 0.1
                || tangentA.DotProduct(tangentB) < Math.Cos(DevelopedAngleLimit);
            if (!split) return;
            // Caps depth at 16 and the station count at 1800.
            if (depth >= 16 || stations.Count > 1800)
                throw new ArgumentException("The minor horizontal line cannot be placed smoothly.");
            stations.Add(middle);
            RefineLandingSpan(model, from, middle, pa, mid, stations, depth + 1);
            RefineLandingSpan(model, middle, to, mid, pb, stations, depth + 1);
        }

        /// <summary>
        /// Returns null unless the model is Surveyed and every plan part is a Line or a polyline
        /// with no bulged segments. Vertices are chained with a running 2D distance, and points
        /// within 1e-8 of the previous one are skipped, so shared part endpoints are not doubled.
        /// </summary>
        static List<double> SurveyedStations(Model model)
        {
            if (!model.Surveyed) return null;
            List<PolylineSampler.SamplePoint> master = new List<PolylineSampler.SamplePoint>();
            double total = 0;
            foreach (var q in model.Plan.Parts)
            {
                var poly = q.Curve as Polyline;
                if (poly == null && !(q.Curve is Line)) return null;
                int count = poly == null ? 2 : poly.NumberOfVertices;
                if (poly != null)
                    for (int i = 0; i < count - 1; i++)
                        if (Math.Abs(poly.GetBulgeAt(i)) > 1e-10) return null;
                for (int i = 0; i < count; i++)
                {
                    // Reversed parts are read from their last vertex so the chain follows the plan
                    // direction.
                    int v = q.Reverse ? count - 1 - i : i;
                    Point3d p = poly == null ? (v == 0 ? q.Curve.StartPoint : q.Curve.EndPoint) : poly.GetPoint3dAt(v);
                    if (master.Count > 0)
                    {
                        var last = master[master.Count - 1];
                        double dx = p.X - last.X, dy = p.Y - last.Y;
                        double seg = Math.Sqrt(dx * dx + dy * dy);
                        if (seg < 1e-8) continue;
                        total += seg;
                    }
                    master.Add(new PolylineSampler.SamplePoint(p.X, p.Y, total));
                }
            }
            var boundary = model.Steps.Select(e => e.Length).ToArray();
            var landing = model.Steps.Select(e => e.Kind != StringTable.GetCachedString420()).ToArray();
            return PolylineSampler.ComputeSampleStations(master, boundary, landing, model.SectionsPerTread)
                .ToList();
        }

        static IEnumerable<double> SmoothingStations(Model model) => model.Plan.RailSmoothing != null
            ? model.Plan.RailSmoothing.Stations : Enumerable.Empty<double>();

        /// <summary>
        /// Surveyed stations win when present. Otherwise each qualifying step gets n = max(1,
        /// SectionsPerTread - 1) × split equal intervals. Split is ceil(length/250) only for
        /// lengths over 600 when PlanId starts with StringTable.wI(). For example, length 1000 with
        /// SectionsPerTread 5 gives 4 × 4 = 16 intervals of 62.5.
        /// </summary>
        public static List<double> RegularStations(Model m)
        {
            var smooth = SurveyedStations(m);
            if (smooth != null) return smooth.Concat(SmoothingStations(m)).Distinct().OrderBy(d => d).ToList();
            var values = new SortedSet<double>(PlanBoundaries(m).Concat(SmoothingStations(m)));
            double u = 0;
            foreach (var j in m.Steps)
            {
                bool ramp = j.Kind != StringTable.GetCachedString420();
                int split = m.PlanId.StartsWith(StringTable.wI()) && j.Length > 600
                    ? (int)Math.Ceiling(j.Length / 250) : 1;
                int n = ramp ? Math.Max(1, m.SectionsPerTread - 1) * split : 1;
                if (ramp) for (int i = 0; i <= n; i++) values.Add(u + j.Length * i / n);
                u += j.Length;
            }
            values.UnionWith(SampleLandingPlan(m));
            var ordered = values.ToArray();
            // Iterates a snapshot, because refinement inserts stations into values while the loop
            // runs.
            for (int i = 1; i < ordered.Length; ++i) RefinePlanSpan(m, ordered[i - 1], ordered[i], values, 0);
            return values.ToList();
        }

        /// <summary>
        /// Ignores spans under 0.001. A span is split when the end tangents differ by more than 5°,
        /// or when any quarter point lies more than 1 unit from the chord. The projection onto the
        /// chord is clamped to the segment, and a zero-length chord measures distance to pa.
        /// </summary>
        static void RefinePlanSpan(Model model, double from, double to, SortedSet<double> stations, int depth)
        {
            if (to - from < 0.001) return;
            Point3d pa = model.Plan.At(from), pb = model.Plan.At(to);
            double step = Math.Min(0.001, (to - from) / 100);
            Vector3d tangentA = model.Plan.Tangent(from + step);
            Vector3d tangentB = model.Plan.Tangent(to - step);
            bool split = tangentA.DotProduct(tangentB) < Math.Cos(AngleLimit);
            foreach (var q in new[] { 0.25, 0.5, 0.75 })
            {
                Point3d test = model.Plan.At(from + (to - from) * q);
                Vector3d delta = pb - pa;
                double squared = delta.DotProduct(delta);
                double ratio = squared < 1e-12 ? 0
                    : Math.Max(0, Math.Min(1, (test - pa).DotProduct(delta) / squared));
                if (test.DistanceTo(pa + delta * ratio) > 1) split = true;
            }
            if (!split) return;
            if (depth >= 20 || stations.Count > 2000)
                throw new ArgumentException("The marker change cannot be placed on a smooth run line.");
            double middle = (from + to) / 2;
            stations.Add(middle);
            RefinePlanSpan(model, from, middle, stations, depth + 1);
            RefinePlanSpan(model, middle, to, stations, depth + 1);
        }

        /// <summary>
        /// Adds the X of every route polyline vertex, keeps values within 0.001 of the route's
        /// start..end, and adds both ends. Values closer than 0.001 to the last kept value are
        /// dropped. For example, 10.0, 10.0005, 10.002 leave 10.0 and 10.002. Each remaining gap is
        /// then refined.
        /// </summary>
        public static SortedSet<double> Stations(Model m, IxteRo.Development profile)
        {
            var result = new SortedSet<double>(RegularStations(m));
            foreach (var part2 in profile.Route.Parts)
            {
                var line = part2.Curve as Polyline;
                if (line != null)
                    for (int i = 0; i < line.NumberOfVertices; ++i) result.Add(line.GetPoint2dAt(i).X);
            }
            double start = profile.Route.Start.X,
                end = profile.Route.End.X;
            var values = result.Where(d => d >= start - 0.001 && d <= end + 0.001).ToList();
            values.Add(start);
            values.Add(end);
            var ordered = values.OrderBy(d => d).ToList();
            var unique = new List<double>();
            foreach (double v in ordered)
                if (unique.Count == 0 || v - unique.Last() > 0.001) unique.Add(v);
            var stations = new SortedSet<double>(unique);
            for (int i = 0; i < unique.Count - 1; i++) RefineProfileSpan(profile, unique[i], unique[i + 1], stations, 0);
            return stations;
        }

        static void RefineProfileSpan(IxteRo.Development profile, double from, double to, SortedSet<double> stations, int depth)
        {
            double middle = (from + to) / 2, step = Math.Min(0.01, (to - from) / 100);
            // profile.At takes distance from the route start, hence the subtraction.
            double ay = profile.At(from - profile.Route.Start.X).Y, by = profile.At(to - profile.Route.Start.X).Y;
            double middleY = profile.At(middle - profile.Route.Start.X).Y;
            double slopeA = (profile.At(from + step - profile.Route.Start.X).Y - ay) / step;
            double slopeB = (by - profile.At(to - step - profile.Route.Start.X).Y) / step;
            // Stops when the midpoint height is within ChordTolerance of the chord's average
            // height and the end slope angles, taken from one-sided differences over step, differ
            // by at most DevelopedAngleLimit.
            if (Math.Abs(middleY - (ay + by) / 2) <= ChordTolerance
                && Math.Abs(Math.Atan(slopeA) - Math.Atan(slopeB)) <= DevelopedAngleLimit) return;
            if (depth >= 20 || stations.Count > 2000)
                throw new ArgumentException("The marker change cannot be placed on a smooth profile line.");
            stations.Add(middle);
            RefineProfileSpan(profile, from, middle, stations, depth + 1);
            RefineProfileSpan(profile, middle, to, stations, depth + 1);
        }
    }
}
