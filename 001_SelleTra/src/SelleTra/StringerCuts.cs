using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NorvaRo;
using UiText;

namespace SelleTra;

/// <summary>
/// Architectural trims applied to a stringer: a baseline header cut (<see cref="Lower"/>)
/// and a waist or overall trim (<see cref="Upper"/>), applied to rail vertices, closed
/// profiles and solids.
///
/// Non-finite Lower/Upper are <c>double.NegativeInfinity</c>/
/// <c>double.PositiveInfinity</c> directly.
/// </summary>
public static class StringerCuts
{
    /// <summary>
    /// Finded baseline header: the header-cut datum Lower, or negative infinity when
    /// no head cut applies.
    /// </summary>
    public static double Lower(Model model, XElement c) =>
        !Workflow.ReadBool(c, StringTable.Nt(), false) ? double.NegativeInfinity : model.BaseZ - Workflow.ReadDouble(c, StringTable.aEQ(), 150);

    /// <summary>
    /// Waist or overall stringer trim: the maximum over the applicable legs, or
    /// positive infinity when no trim applies.
    /// </summary>
    public static double Upper(Model model, XElement c) =>
        !Workflow.ReadBool(c, StringTable.NU(), false)
            ? double.PositiveInfinity
            : model.BaseZ + model.FinishedHeight + Math.Max(Workflow.ReadDouble(c, StringTable.aEW(), 0), Workflow.ReadBool(c, StringTable.aEw(), false) ? Workflow.ReadDouble(c, StringTable.aEq(), 0) : double.NegativeInfinity);

    /// <summary>
    /// The centre of the arc from P1 to P2 with the given bulge. <paramref name="bulge"/>
    /// must be nonzero; zero is a straight line and has no finite circle centre.
    /// </summary>
    private static Point2d ArcCentre(Point2d p1, Point2d p2, double bulge)
    {
        // The centre sits on the chord's perpendicular bisector, offset by chord length times (1 -
        // b²)/(4b); for b = 1 (a half circle) the offset is zero and the centre is the chord
        // midpoint.
        Vector2d d = p2 - p1;
        double h = (1 - (bulge * bulge)) / (4 * bulge);

        return new Point2d((p1.X + p2.X) / 2 - (d.Y * h), (p1.Y + p2.Y) / 2 + (d.X * h));
    }

    /// <summary>
    /// The point swept a fraction <paramref name="t"/> of the way from P1 toward P2
    /// along the arc with the given bulge, or along the chord when the bulge is zero.
    /// </summary>
    private static Point2d ArcPoint(Point2d p1, Point2d p2, double bulge, double t)
    {
        // Below this bulge the arc centre would be too far off to compute usefully, so the segment
        // is treated as straight.
        if (Math.Abs(bulge) < 1e-10)
        {
            return p1 + ((p2 - p1) * t);
        }

        Point2d c = ArcCentre(p1, p2, bulge);
        // A bulge b sweeps 4·atan(b), so t scales the sweep linearly from P1's angle; a negative
        // bulge turns clockwise.
        double theta = Math.Atan2(p1.Y - c.Y, p1.X - c.X) + (4 * Math.Atan(bulge) * t);
        double r = (p1 - c).Length;

        return new Point2d(c.X + (r * Math.Cos(theta)), c.Y + (r * Math.Sin(theta)));
    }

    /// <summary>
    /// Both endpoints (0 and 1) and every parameter in between at which the segment
    /// meets the horizontal line Y = <paramref name="yLine"/>, in increasing order.
    /// </summary>
    private static List<double> LineYCrossingParams(Point2d p1, Point2d p2, double bulge, double yLine)
    {
        // Seeding with 0 and 1 means callers always get at least one sub-segment, even when the
        // line is never crossed.
        SortedSet<double> result = new() { 0, 1 };

        if (Math.Abs(bulge) < 1e-10)
        {
            if (Math.Abs(p2.Y - p1.Y) > 1e-10)
            {
                double t = (yLine - p1.Y) / (p2.Y - p1.Y);
                // Crossings within 1e-9 of an endpoint are dropped because the endpoint is already
                // in the set; the SortedSet also removes duplicates.
                if (t > 1e-9 && t < 1 - 1e-9)
                {
                    result.Add(t);
                }
            }
        }
        else
        {
            Point2d c = ArcCentre(p1, p2, bulge);
            double r = (p1 - c).Length;
            // Outside [-1, 1] the horizontal line misses the circle entirely, and Asin would
            // return NaN.
            double s = (yLine - c.Y) / r;

            if (s is >= -1 and <= 1)
            {
                double crossingAngle = Math.Atan2(p1.Y - c.Y, p1.X - c.X);
                double sweep = 4 * Math.Atan(bulge);
                double asin = Math.Asin(s);

                // A horizontal line meets a circle at asin(s) and π - asin(s); these coincide when
                // the line is tangent, and the set absorbs the duplicate.
                foreach (double theta in new[] { asin, Math.PI - asin })
                {
                    // The angle is measured from P1 in the arc's own turning direction and wrapped
                    // into [0, 2π), so only crossings within the swept fraction give t in (0, 1).
                    double delta = (sweep > 0 ? theta - crossingAngle : crossingAngle - theta) % (2 * Math.PI);
                    if (delta < 0)
                    {
                        delta += 2 * Math.PI;
                    }

                    double t = delta / Math.Abs(sweep);
                    if (t > 1e-9 && t < 1 - 1e-9)
                    {
                        result.Add(t);
                    }
                }
            }
        }

        return [.. result];
    }

    private static void AddVertex(List<RailVertex> verts, Point2d point, double bulge)
    {
        // Splitting leaves each sub-segment's end equal to the next one's start; merging keeps the
        // later bulge instead of adding a zero-length vertex.
        if (verts.Count > 0 && (verts[^1].Point - point).Length < 1e-7)
        {
            verts[^1].Bulge = bulge;
        }
        else
        {
            verts.Add(new RailVertex { Point = point, Bulge = bulge });
        }
    }

    /// <summary>
    /// The top of the waist, as a new vertex set: each input segment is split at its
    /// own crossings of the Upper datum (see <see cref="LineYCrossingParams"/>) and
    /// capped at the datum. A sub-segment whose midpoint lies above the datum becomes
    /// a straight run along the datum; the others keep their share of the bulge.
    /// </summary>
    public static List<RailVertex> RailTop(List<RailVertex> input, Model model, XElement config)
    {
        if (!Workflow.ReadBool(config, StringTable.NU(), false))
        {
            return input;
        }

        // Rail vertices are relative to BaseZ, so the datum is moved into that frame.
        double yLine = Upper(model, config) - model.BaseZ;
        List<RailVertex> result = new();

        for (int i = 0; i + 1 < input.Count; i++)
        {
            Point2d v1 = input[i].Point;
            Point2d v2 = input[i + 1].Point;
            double bulge = input[i].Bulge;
            List<double> cs = LineYCrossingParams(v1, v2, bulge, yLine);

            for (int j = 0; j + 1 < cs.Count; j++)
            {
                double t1 = cs[j];
                double t2 = cs[j + 1];
                Point2d a = ArcPoint(v1, v2, bulge, t1);
                Point2d b = ArcPoint(v1, v2, bulge, t2);
                Point2d midArc = ArcPoint(v1, v2, bulge, (t1 + t2) / 2);
                // Testing the midpoint, not the ends, classifies each piece, since every piece
                // lies wholly on one side of the datum between its crossings.
                bool belowDatum = midArc.Y <= yLine;

                // A fraction f of an arc with bulge b has bulge tan(f·atan(b)), e.g. half of a
                // semicircle (b = 1) gives tan(π/8) ≈ 0.414; pieces above the datum become flat
                // runs.
                AddVertex(result, new Point2d(a.X, Math.Min(a.Y, yLine)), belowDatum ? Math.Tan(Math.Atan(bulge) * (t2 - t1)) : 0);
                AddVertex(result, new Point2d(b.X, Math.Min(b.Y, yLine)), 0);
            }
        }

        return result;
    }

    /// <summary>
    /// Trims the closed <paramref name="source"/> to the band between Lower and Upper,
    /// converted from drawing Z into the profile's own Y through
    /// <paramref name="originY"/>, by intersecting it with a rectangle, and rebuilds
    /// the result as a closed polyline. Returns a copy when no trim applies.
    /// </summary>
    public static Polyline Profile(Polyline source, Model model, XElement config, double originY)
    {
        double lower = Lower(model, config);
        double upper = Upper(model, config);

        // Equal or crossed datums leave no band to keep.
        if (lower >= upper)
        {
            throw new ArgumentException(StringTable.aEX());
        }

        Extents3d e = source.GeometricExtents;
        // An infinite datum is replaced by a line 100 beyond the outline's extent, so the cutter
        // rectangle stays finite.
        double yLower = double.IsNegativeInfinity(lower) ? e.MinPoint.Y - 100 : originY + lower - model.BaseZ;
        double yUpper = double.IsPositiveInfinity(upper) ? e.MaxPoint.Y + 100 : originY + upper - model.BaseZ;

        if (yLower <= e.MinPoint.Y && yUpper >= e.MaxPoint.Y)
        {
            // no trim at all
            return (Polyline)source.Clone();
        }

        // The band lies wholly outside the outline, so intersecting would leave nothing.
        if (yUpper <= e.MinPoint.Y || yLower >= e.MaxPoint.Y)
        {
            throw new ArgumentException(StringTable.aEx());
        }

        List<Curve> segments = new();

        try
        {
            using (Polyline cutter = new())
            {
                // The rectangle reaches 100 past the outline on both sides so that only its top
                // and bottom edges cut.
                cutter.AddVertexAt(0, new Point2d(e.MinPoint.X - 100, yLower), 0, 0, 0);
                cutter.AddVertexAt(1, new Point2d(e.MaxPoint.X + 100, yLower), 0, 0, 0);
                cutter.AddVertexAt(2, new Point2d(e.MaxPoint.X + 100, yUpper), 0, 0, 0);
                cutter.AddVertexAt(3, new Point2d(e.MinPoint.X - 100, yUpper), 0, 0, 0);
                cutter.Closed = true;

                using Region sourceRegion = CurveToRegion(source);
                using Region cutterRegion = CurveToRegion(cutter);

                sourceRegion.BooleanOperation(BooleanOperationType.BoolIntersect, cutterRegion);

                if (sourceRegion.Area <= 1e-03)
                {
                    throw new ArgumentException(StringTable.aEY());
                }

                DBObjectCollection explodeResult = new();
                sourceRegion.Explode(explodeResult);

                foreach (DBObject part in explodeResult)
                {
                    if (part is not Curve c)
                    {
                        part.Dispose();
                        throw new ArgumentException(StringTable.aEy());
                    }

                    segments.Add(c);
                }
            }

            // Segments are chained by matching endpoints, since exploding a region gives no order
            // or consistent direction.
            List<Curve> remaining = new(segments);
            Polyline result = new();

            try
            {
                Point3d start = remaining[0].StartPoint;
                Point3d current = start;

                while (remaining.Count > 0)
                {
                    Curve? curve = remaining.FirstOrDefault(candidate => candidate.StartPoint.DistanceTo(current) < 1e-03
                                   || candidate.EndPoint.DistanceTo(current) < 1e-03);

                    if (curve is null)
                    {
                        throw new ArgumentException(StringTable.aEZ());
                    }

                    // A curve that meets the current point at its end is walked backwards, which
                    // flips its bulge sign.
                    bool reversed = curve.StartPoint.DistanceTo(current) >= 1e-03;

                    double bulge = 0;

                    if (curve is Arc source_Arc)
                    {
                        // Arc angles run counterclockwise about the normal; the wrap keeps the
                        // sweep positive when the arc passes angle zero.
                        double sweep = source_Arc.EndAngle - source_Arc.StartAngle;
                        if (sweep < 0)
                        {
                            sweep += 2 * Math.PI;
                        }

                        // The bulge is tan(sweep/4), negated for a downward normal (clockwise in
                        // plan) and again when walked in reverse.
                        bulge = Math.Tan(sweep / 4) * (source_Arc.Normal.Z < 0 ? -1 : 1) * (reversed ? -1 : 1);
                    }
                    else if (curve is not Line)
                    {
                        throw new ArgumentException(StringTable.aEz());
                    }

                    result.AddVertexAt(result.NumberOfVertices, new Point2d(current.X, current.Y), bulge, 0, 0);
                    current = reversed ? curve.StartPoint : curve.EndPoint;
                    remaining.Remove(curve);

                    // Coming back to the start with curves left means the region has more than one
                    // loop.
                    if (current.DistanceTo(start) < 1e-03 && remaining.Count > 0)
                    {
                        throw new ArgumentException(StringTable.aEZ());
                    }
                }

                // The chain must close and hold at least three vertices to bound an area.
                if (current.DistanceTo(start) > 1e-03
                    || result.NumberOfVertices < 3)
                {
                    throw new ArgumentException(StringTable.aeA());
                }

                result.Closed = true;
                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }
        finally
        {
            // Exploded curves are owned here and released on every path, including the exceptions
            // thrown above.
            foreach (Curve segment in segments)
            {
                segment.Dispose();
            }
        }
    }

    /// <summary>
    /// Turns a single closed curve into a Region — <see cref="Region.CreateFromCurves"/>
    /// can return no region or more than one, so this throws unless exactly one
    /// region results.
    /// </summary>
    private static Region CurveToRegion(Curve curve)
    {
        using DBObjectCollection curves = new() { curve };
        DBObjectCollection regions = Region.CreateFromCurves(curves);

        if (regions.Count != 1)
        {
            foreach (DBObject o in regions)
            {
                o.Dispose();
            }

            throw new ArgumentException(StringTable.aea());
        }

        return (Region)regions[0];
    }

    /// <summary>
    /// Trims <paramref name="solid"/> by intersecting it with a single axis-aligned box
    /// spanning its own X/Y geometric extent and between Lower/Upper, clamped to the
    /// solid's own Z range. Does nothing when neither datum cuts the solid.
    /// </summary>
    public static void Solid(Solid3d solid, Model model, XElement config)
    {
        Extents3d e = solid.GeometricExtents;
        // Datums are clamped to the solid's own range, so an infinite datum gives a finite box
        // height.
        double lower = Math.Max(e.MinPoint.Z, Lower(model, config));
        double upper = Math.Min(e.MaxPoint.Z, Upper(model, config));

        // A band of 1e-03 or less means the datums miss the solid or leave only a sliver.
        if (upper - lower <= 1e-03)
        {
            throw new ArgumentException(StringTable.aEY());
        }

        if (lower <= e.MinPoint.Z && upper >= e.MaxPoint.Z)
        {
            // no trim at all
            return;
        }

        // The box reaches 100 beyond the solid on each side in X and Y, so only its Z faces cut.
        double dx = e.MaxPoint.X - e.MinPoint.X + 200;
        double dy = e.MaxPoint.Y - e.MinPoint.Y + 200;

        using (Solid3d cutter = new())
        {
            cutter.CreateBox(dx, dy, upper - lower);
            // CreateBox centres the box at the origin, so it is moved to the extents' centre in
            // X/Y and the band's middle in Z.
            cutter.TransformBy(Matrix3d.Displacement(new Vector3d((e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2, (lower + upper) / 2)));

            solid.BooleanOperation(BooleanOperationType.BoolIntersect, cutter);
        }

        if (solid.MassProperties.Volume <= 1e-03)
        {
            throw new ArgumentException(StringTable.aeB());
        }
    }
}
