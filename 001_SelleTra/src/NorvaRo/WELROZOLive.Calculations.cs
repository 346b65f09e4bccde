/*
 * Builds a flat two-dimensional development of a profile of steps and derives an offset rail
 * polyline from it. BuildDevelopment walks the steps along x and records two things: the full
 * stepped outline, and a split of that outline into flight and landing Sections. RailProfile lifts
 * each section segment by a height and merges collinear pieces. It then intersects neighbouring
 * lines into one polyline and can round its corners into bulged vertices. Both methods share
 * Simplify and the one Tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using UiText;

namespace NorvaRo
{
    /// <summary>
    /// BuildDevelopment reads only Length, Z, Landing and FFLTread from a step, and it uses Z only
    /// as a difference from the first step's Z.
    /// </summary>
    public class Step
    {
        public string Kind = StringTable.GetCachedString514();
        public double Length, Z, NosingShift;
        public string Handle;
        public bool Landing, FFLTread;
    }

    public class Develop
    {
        /// <summary>
        /// A single threshold in drawing units, used for point simplification, coincidence checks
        /// and collinearity distances.
        /// </summary>
        private const double Tolerance = 0.001;

        /// <summary>
        /// Douglas–Peucker without recursion: each popped index range finds the interior point
        /// farthest from its chord and, when that point is beyond Tolerance, keeps it and splits
        /// the range there; e.g. (0,0),(1,0.0005),(2,0) drops the middle point because 0.0005 ≤
        /// 0.001. Two or fewer points come back as the same list instance.
        /// </summary>
        private static List<Point2d> Simplify(List<Point2d> points)
        {
            if (points.Count <= 2) return points;
            bool[] keep = new bool[points.Count];
            keep[0] = keep[points.Count - 1] = true;
            Stack<int[]> stack = new Stack<int[]>();
            stack.Push(new[] { 0, points.Count - 1 });
            while (stack.Count > 0)
            {
                int[] range = stack.Pop();
                int first = range[0], last = range[1], worst = -1;
                double dx = points[last].X - points[first].X, dy = points[last].Y - points[first].Y;
                // The search starts at Tolerance, so a point is kept only when it lies strictly
                // farther than Tolerance from the chord.
                double length = Math.Sqrt(dx * dx + dy * dy), distance = Tolerance;
                for (int index = first + 1; index < last; index++)
                {
                    // A zero-length chord falls back to the plain distance from the first point;
                    // otherwise the cross product divided by chord length gives the perpendicular
                    // distance to the line through first and last.
                    double d = length == 0 ? points[index].GetDistanceTo(points[first])
                        : Math.Abs(dx * (points[index].Y - points[first].Y) - dy * (points[index].X - points[first].X)) / length;
                    if (d > distance) { distance = d; worst = index; }
                }
                if (worst >= 0)
                {
                    keep[worst] = true;
                    stack.Push(new[] { first, worst });
                    stack.Push(new[] { worst, last });
                }
            }
            // Filtering by index keeps the surviving points in their original order.
            return points.Where((point, index) => keep[index]).ToList();
        }

        /// <summary>
        /// Starts at (0,0), lifts by tip, advances x by direction×Length per step, and sets each
        /// next level to tip + Z[next] − Z[0]; e.g. tip 0.2, Z 0/0.18/0.36, lengths 0.25, direction
        /// 1 gives Stepped (0,0),(0,0.2),(0.25,0.2),(0.25,0.38),(0.5,0.38),(0.5,0.56),(0.75,0.56),
        /// and flight points (0,0.2),(0.25,0.38),(0.5,0.56).
        /// </summary>
        internal static Development BuildDevelopment(List<Step> profile, double tip, double bottom, double direction)
        {
            Development result = new Development();
            double x = 0;
            double z = tip;
            result.Stepped.Add(new Point2d(0, 0));
            if (tip > 0)
                result.Stepped.Add(new Point2d(0, z));
            List<Point2d> flight = new List<Point2d>();
            // Closes the pending run of flight points into a Section only when it has at least two
            // points; a lone point is dropped, and a fresh list always replaces the old one.
            Action flushFlight = () =>
            {
                if (flight.Count >= 2)
                    result.Sections.Add(new Section { Points = Simplify(flight) });
                flight = new List<Point2d>();
            };
            for (int index = 0; index < profile.Count; index++)
            {
                Step step = profile[index];
                Point2d start = new Point2d(x, z);
                // Only non-landing steps contribute their start point to the current flight.
                if (!step.Landing) flight.Add(start);
                x += direction * step.Length;
                Point2d end = new Point2d(x, z);
                result.Stepped.Add(end);
                // The pending flight is flushed before the landing is added, so Sections stay in
                // walking order; a landing is always a two-point section.
                if (step.Landing)
                {
                    flushFlight();
                    result.Sections.Add(new Section { Landing = true, FFLTread = step.FFLTread, Points = new List<Point2d> { start, end } });
                }
                if (index + 1 < profile.Count)
                {
                    z = tip + profile[index + 1].Z - profile[0].Z;
                    Point2d rise = new Point2d(x, z);
                    result.Stepped.Add(rise);
                    // When the next step is a landing, the rise point ends the flight, so the
                    // flight reaches the landing's level.
                    if (profile[index + 1].Landing)
                    {
                        flight.Add(rise);
                        flushFlight();
                    }
                }
                else if (bottom > 0)
                {
                    // Only after the last step, bottom is added to z, and for a non-landing last
                    // step that drop point also closes the flight.
                    z += bottom;
                    Point2d drop = new Point2d(x, z);
                    result.Stepped.Add(drop);
                    if (!step.Landing) flight.Add(drop);
                }
            }
            // Flushes a flight that runs to the end of the profile.
            flushFlight();
            return result;
        }

        /// <summary>
        /// The z component of the 2D cross product; it is positive when second turns
        /// counter-clockwise from first.
        /// </summary>
        private static double Outer(Vector2d first, Vector2d second) => first.X * second.Y - first.Y * second.X;

        /// <summary>
        /// True only when the next segment starts within Tolerance of the previous end and both
        /// segments are longer than Tolerance. They must also point the same way (positive dot
        /// product) and be parallel to a relative 1e-10, with the next end within Tolerance of the
        /// previous line. Such a segment can then simply extend the previous one.
        /// </summary>
        private static bool ContinuesFlight(Point2d previousStart, Point2d previousEnd, Point2d nextStart, Point2d nextEnd)
        {
            if (previousEnd.GetDistanceTo(nextStart) > Tolerance) return false;
            Vector2d first = previousEnd - previousStart, second = nextEnd - nextStart;
            double length = first.Length;
            return length > Tolerance && second.Length > Tolerance && first.DotProduct(second) > 0
                && Math.Abs(Outer(first, second)) <= 1e-10 * length * second.Length
                && Math.Abs(Outer(first, nextEnd - previousStart)) <= Tolerance * length;
        }

        /// <summary>
        /// Lifts every section segment by height, or by landingHeight on landings, merging
        /// continuations. It places a corner at each intersection of neighbouring lines, then
        /// checks the result. It throws ArgumentException when there are no segments, when parallel
        /// lines are offset, on near-zero legs, on legs running backwards in x, and when a fillet
        /// does not fit.
        /// </summary>
        internal static List<RailVertex> RailProfile(List<Section> sections, double height, double landingHeight, double bulge)
        {
            List<Point2d> nosingStarts = new List<Point2d>(), nosingEnds = new List<Point2d>();
            foreach (Section section in sections)
                for (int index = 0; index + 1 < section.Points.Count; index++)
                {
                    double offset = section.Landing ? landingHeight : height;
                    Point2d nosingStart = new Point2d(section.Points[index].X, section.Points[index].Y + offset);
                    Point2d nosingEnd = new Point2d(section.Points[index + 1].X, section.Points[index + 1].Y + offset);
                    // Index of the last merged line, or −1 before the first segment.
                    int count = nosingEnds.Count - 1;
                    if (count >= 0 && ContinuesFlight(nosingStarts[count], nosingEnds[count], nosingStart, nosingEnd))
                        nosingEnds[count] = nosingEnd;
                    else
                    {
                        nosingStarts.Add(nosingStart);
                        nosingEnds.Add(nosingEnd);
                    }
                }
            // Reached when no section has two or more points.
            if (nosingStarts.Count == 0) throw new ArgumentException(StringTable.GetCachedString515());
            List<Point2d> profile = new List<Point2d> { nosingStarts[0] };
            for (int index = 0; index + 1 < nosingStarts.Count; index++)
            {
                Vector2d firstDirection = nosingEnds[index] - nosingStarts[index];
                Vector2d secondDirection = nosingEnds[index + 1] - nosingStarts[index + 1];
                double cross = Outer(firstDirection, secondDirection);
                // Parallel neighbours must lie on one line; the next start must be within
                // Tolerance of the previous line, and then the previous end serves as the corner.
                if (Math.Abs(cross) <= 1e-10 * firstDirection.Length * secondDirection.Length)
                {
                    if (Math.Abs(Outer(nosingStarts[index + 1] - nosingStarts[index], firstDirection)) / firstDirection.Length > Tolerance)
                        throw new ArgumentException(StringTable.GetCachedString516());
                    profile.Add(nosingEnds[index]);
                }
                else
                {
                    // Solves start_i + t·d1 = start_{i+1} + s·d2 for t; e.g. a line from (0,1)
                    // along (1,0) and one from (2,0) along (1,1) give t = 3/1, so the corner is
                    // (3,1).
                    double distance = Outer(nosingStarts[index + 1] - nosingStarts[index], secondDirection) / cross;
                    profile.Add(nosingStarts[index] + firstDirection * distance);
                }
            }
            profile.Add(nosingEnds.Last());
            // Corners left within Tolerance of a straight run are removed before the checks below.
            profile = Simplify(profile);
            for (int index = 0; index + 1 < profile.Count; index++)
            {
                if (profile[index].GetDistanceTo(profile[index + 1]) <= Tolerance)
                    throw new ArgumentException(StringTable.GetCachedString517());
                // The x direction comes from the first merged segment, and any leg running against
                // it by more than Tolerance is rejected with both x values formatted invariantly.
                if ((nosingEnds[0].X >= nosingStarts[0].X ? 1 : -1) * (profile[index + 1].X - profile[index].X) < -Tolerance)
                    throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture, StringTable.GetCachedString518(), profile[index].X, profile[index + 1].X));
            }
            // With no bulge, the sharp polyline is returned and every Bulge stays 0.
            if (bulge <= 0)
                return profile.Select(point => new RailVertex { Point = point }).ToList();
            // Treats bulge as a fillet radius: each interior corner is cut back by
            // radius×tan(|turn|/2), e.g. a 90° turn with bulge 0.05 cuts 0.05 from each adjoining
            // leg.
            int total = profile.Count;
            double[] cut = new double[total], sweep = new double[total];
            for (int index = 1; index < total - 1; index++)
            {
                Vector2d previous = (profile[index] - profile[index - 1]).GetNormal();
                Vector2d next = (profile[index + 1] - profile[index]).GetNormal();
                // Signed turning angle in (−π, π]; its sign later sets the arc direction.
                sweep[index] = Math.Atan2(Outer(previous, next), previous.DotProduct(next));
                cut[index] = bulge * Math.Tan(Math.Abs(sweep[index]) / 2);
            }
            // Each leg must hold both of its end cuts with Tolerance to spare; otherwise the arcs
            // would overlap.
            for (int index = 0; index < total - 1; index++)
                if (cut[index] + cut[index + 1] >= profile[index].GetDistanceTo(profile[index + 1]) - Tolerance)
                    throw new ArgumentException(StringTable.GetCachedString519());
            List<RailVertex> rail = new List<RailVertex> { new RailVertex { Point = profile[0] } };
            for (int index = 1; index < total - 1; index++)
            {
                Vector2d previous = (profile[index] - profile[index - 1]).GetNormal();
                Vector2d next = (profile[index + 1] - profile[index]).GetNormal();
                // Each corner becomes an arc start carrying the polyline bulge tan(turn/4), e.g.
                // ≈0.414 for a 90° left turn, followed by an arc end with zero bulge; the two end
                // points stay sharp.
                rail.Add(new RailVertex { Point = profile[index] - previous * cut[index], Bulge = Math.Tan(sweep[index] / 4) });
                rail.Add(new RailVertex { Point = profile[index] + next * cut[index] });
            }
            rail.Add(new RailVertex { Point = profile.Last() });
            return rail;
        }
    }

    public class RailVertex { public Point2d Point; public double Bulge; }
    public class Section { public bool Landing, FFLTread; public List<Point2d> Points; }
    /// <summary>
    /// Stepped holds the whole outline including vertical rises, and Sections holds the flight and
    /// landing pieces in the form RailProfile takes.
    /// </summary>
    public class Development
    {
        public List<Point2d> Stepped = new List<Point2d>();
        public List<Section> Sections = new List<Section>();
    }
}
