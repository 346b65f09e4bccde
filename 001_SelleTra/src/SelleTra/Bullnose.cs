/*
 * Builds bullnose tread geometry for stairs. BullnoseProfile works in a local plan frame where x
 * runs across the tread and y runs back from the nose line. In that frame it produces vertex lists
 * with AutoCAD polyline bulges: open nose paths, closed outlines, and one-side pieces split at a
 * stringer edge. BullnoseTreads reads stair options and builds a TreadSpec frame (start point plus
 * across and travel vectors) for either settings type, then maps profile points into world
 * polylines. Those polylines feed riser outlines, steel plates, cleat bands and previews, with
 * each created entity appended to items alongside a layer name in layers. BullnoseStringerRules
 * turns tread goings and tops into stringer cut ranges.
 */
namespace SelleTra;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using UiText;

/// <summary>Plan geometry for bullnose treads.</summary>
public static class BullnoseProfile
{
    /// <summary>The larger of the front inset and the setback plus finish and any steel riser.</summary>
    public static double SteelInset(double frontInset, double setback, double finish, bool hasSteelRiser,
        double riser)
    {
        // Negative front insets clamp to 0. For example, front inset -5, setback 10, finish 20 and
        // riser 6 with a steel riser give max(0, 36) = 36.
        return Math.Max(Math.Max(0, frontInset), setback + finish + (hasSteelRiser ? riser : 0));
    }
    /// <summary>Overall tread depth from going, front overhang, setback, riser finish and adjustment.</summary>
    public static double SharedDepth(double going, double front, double setback, double riserFinish, double adjustment)
    {
        double depth = going + front + setback + riserFinish + adjustment;
        // NaN, infinite and near-zero sums are rejected so Path never gets a degenerate depth. For
        // example, going 250, front 30, setback 20, finish 10 and adjustment 0 give 310.
        if (double.IsNaN(depth) || double.IsInfinity(depth) || depth <= 0.01) throw new ArgumentException(StringTable.GetString3810());
        return depth;
    }
    /// <summary>Tread plan path. Side 0 rounds the outer edge, side 1 the inner edge and side 2 both.</summary>
    public static List<Vertex> Path(double width, double depth, double projection, double radius, int side,
        double inset, int wrapSide = 0, double followingDepth = 0, double innerStop = double.NaN,
        double outerStop = double.NaN)
    {
        // Side 0 and 2 round the low-x end, side 1 and 2 the high-x end. Inset offsets every edge
        // inward, so it may not be negative.
        if (width <= 0 || depth <= 0 || projection < 0 || side < 0 || side > 2 || inset < 0)
            throw new ArgumentException(StringTable.GetString3811());
        if (wrapSide < 0 || wrapSide > 3 || followingDepth < 0) throw new ArgumentException(StringTable.GetString3812());
        bool outer = side == 0 || side == 2, inner = side == 1 || side == 2;
        // wrapSide 1 and 3 extend the low-x end back by followingDepth, and 2 and 3 extend the
        // high-x end.
        bool wrapInner = wrapSide == 1 || wrapSide == 3, wrapOuter = wrapSide == 2 || wrapSide == 3;
        // A wrapped end must also be rounded, so wrap bit 1 needs side 0 or 2 and wrap bit 2 needs
        // side 1 or 2.
        if ((wrapInner && !outer) || (wrapOuter && !inner)) throw new ArgumentException(StringTable.GetString3813());
        // A radius of 0 means half the depth, which gives a full semicircular nose when the two
        // quarter arcs at an end meet.
        double nominalRadius = radius == 0 ? depth / 2 : radius;
        double innerWrap = wrapInner ? followingDepth : 0; double outerWrap = wrapOuter ? followingDepth : 0;
        // Wrapping grows an end's radius by half the following depth, so its two quarter arcs
        // still span the taller envelope of depth + followingDepth.
        double innerRadius = nominalRadius + innerWrap / 2, outerRadius = nominalRadius + outerWrap / 2;
        double envelope = depth + innerWrap, landingEnvelope = depth + outerWrap;
        // The offset arcs have radius nominal minus inset, so the nominal radius must exceed the
        // inset. It also may not exceed half the depth, so the two arcs at one end never overlap.
        if (nominalRadius <= inset + 1e-6 || nominalRadius > depth / 2 + 1e-6)
            throw new ArgumentException(StringTable.GetString3814());
        // The rounded ends plus projection need room. For example, width 1000 with projection 150
        // on one side gives 1150, which must exceed 2 × 150 = 300.
        if (width + (side == 2 ? 2 : 1) * projection <= 2 * nominalRadius)
            throw new ArgumentException(StringTable.GetString3815());
        // Rounded ends reach out by the projection plus half any wrap, while square ends stay at 0
        // and width.
        double x0 = outer ? -projection - innerWrap / 2 : 0;
        double x1 = width + (inner ? projection + outerWrap / 2 : 0);
        const double normalAngle = Math.PI / 4;
        // tan(π/8) ≈ 0.4142 is the bulge of a 90° arc, so each vertex carrying it starts a
        // counter-clockwise quarter circle in the local frame.
        double bulge = Math.Tan(normalAngle / 2);
        var points = new List<Vertex>();
        Action<double, double, double> add = (x, y, b) =>
        {
            // When a point repeats the last one, only that vertex's bulge is overwritten. This
            // lets two meeting quarter arcs share one vertex that carries the second arc's bulge.
            if (points.Count > 0 && Math.Abs(points[^1].X - x) < 1e-8 && Math.Abs(points[^1].Y - y) < 1e-8)
                points[^1].Bulge = b; else points.Add(new Vertex(x, y, b));
        };
        // These are the x positions where each end's arcs meet the straight front and back runs;
        // on a square end they are just the inset edge.
        double bottomStart = outer ? x0 + innerRadius : x0 + inset;
        double topStart = inner ? x1 - outerRadius : x1 - inset;
        if (!double.IsNaN(innerStop))
        {
            // The stop starts the path earlier along the back line and may not fall inside the
            // low-x arc.
            if (innerStop < bottomStart - 1e-6) throw new ArgumentException(StringTable.GetString3816());
            add(innerStop, envelope - inset, 0);
        }
        if (outer)
        {
            // The low-x end is walked from the back line down to the front line. It runs as a
            // quarter arc, a straight side of length envelope − 2·innerRadius (zero at half-depth
            // radius), then another quarter arc.
            add(bottomStart, envelope - inset, bulge);
            add(x0 + inset, envelope - innerRadius, 0);
            add(x0 + inset, innerRadius, bulge);
            add(bottomStart, inset, 0);
        }
        else
        {
            add(x0 + inset, envelope - inset, 0);
            add(x0 + inset, inset, 0);
        }
        if (inner)
        {
            // The high-x end mirrors the low-x end from front to back, using landingEnvelope as
            // its height.
            add(topStart, inset, bulge);
            add(x1 - inset, outerRadius, 0);
            add(x1 - inset, landingEnvelope - outerRadius, bulge);
            add(topStart, landingEnvelope - inset, 0);
        }
        else
        {
            add(x1 - inset, inset, 0);
            add(x1 - inset, landingEnvelope - inset, 0);
        }
        if (!double.IsNaN(outerStop))
        {
            // The stop extends the back line toward lower x and may not lie inside the high-x arc.
            if (outerStop > topStart + 1e-6) throw new ArgumentException(StringTable.GetString3817());
            add(outerStop, landingEnvelope - inset, 0);
        }
        // Example: width 1000, depth 300, projection 150, radius 0, side 0, inset 0. This gives
        // (0,300,b), (−150,150,b), (0,0,0), (1000,0,0), (1000,300,0): a semicircular nose, the
        // front edge and a square end, with the back left open.
        return points;
    }
    /// <summary>Closed tread outline. A wrapped tread returns along its back at the following depth.</summary>
    public static List<Vertex> Outline(double width, double depth, double projection, double radius, int side,
        int wrapSide, double followingDepth)
    {
        // Inset 0 keeps the nominal edge. The open back of the path is then closed here.
        var points = Path(width, depth, projection, radius, side, 0, wrapSide, followingDepth);
        // For a wrapped end, corner points at x = width and/or x = 0 take the back between depth
        // and depth + followingDepth before it closes to the first point.
        bool outer = wrapSide is 1 or 3;
        if (wrapSide is 2 or 3) { points.Add(new Vertex(width, depth + followingDepth, 0)); points.Add(new Vertex(width, depth, 0)); }
        if (outer) { points.Add(new Vertex(0, depth, 0)); points.Add(new Vertex(0, depth + followingDepth, 0)); }
        // Duplicates collapse with the later vertex's bulge kept on the earlier one, as in Path.
        // Scanning backward keeps the remaining indices valid while removing.
        for (int i = points.Count - 1; i > 0; i--)
            if (Math.Abs(points[i].X - points[i - 1].X) < 1e-8 && Math.Abs(points[i].Y - points[i - 1].Y) < 1e-8)
            { points[i - 1].Bulge = points[i].Bulge; points.RemoveAt(i); }
        // A last point equal to the first is dropped because the caller closes the outline itself.
        if (points.Count > 1 && Math.Abs(points[0].X - points[^1].X) < 1e-8
            && Math.Abs(points[0].Y - points[^1].Y) < 1e-8) points.RemoveAt(points.Count - 1);
        return points;
    }
    /// <summary>
    /// Bulge describes the segment from this vertex to the next. The fields are mutable so Path's
    /// merge can rewrite the previous vertex.
    /// </summary>
    public sealed class Vertex { public double X, Y, Bulge; public Vertex(double x, double y, double b) { X = x; Y = y; Bulge = b; } }
    /// <summary>One side of a path, split at the boundary on its lowest straight edge.</summary>
    public static List<Vertex> Side(List<Vertex> path, double boundary, bool inner)
    {
        // The scan picks the straight, level, increasing-x segment with the smallest y, which is
        // the front line of Path output. On ties the first one found wins because the comparison
        // is strict.
        int start = -1; double y = double.PositiveInfinity;
        for (int i = 0; i + 1 < path.Count; i++)
            if (Math.Abs(path[i].Bulge) < 1e-10 && Math.Abs(path[i].Y - path[i + 1].Y) < 1e-7
                && path[i + 1].X - path[i].X > 1e-7 && path[i].Y < y)
            { start = i; y = path[i].Y; }
        // The split throws when no such segment exists or when the boundary lies outside its x
        // range by more than 1e-6.
        if (start < 0 || boundary < path[start].X - 1e-6 || boundary > path[start + 1].X + 1e-6)
            throw new ArgumentException(StringTable.GetString3818());
        var points = new List<Vertex>();
        // Inner pieces run from the path start through the segment's first vertex to the boundary,
        // and outer pieces from the boundary to the path end. Vertices are copied, so the input
        // path is not changed. For example, with the Path example and boundary 400, the inner
        // piece ends (0,0,0), (400,0,0).
        if (inner)
        {
            for (int i = 0; i <= start; i++) points.Add(new Vertex(path[i].X, path[i].Y, path[i].Bulge));
            points.Add(new Vertex(boundary, y, 0));
        }
        else
        {
            points.Add(new Vertex(boundary, y, 0));
            for (int i = start + 1; i < path.Count; i++)
                points.Add(new Vertex(path[i].X, path[i].Y, path[i].Bulge));
        }
        return points;
    }
}

/// <summary>
/// Turns stair options, read by StringTable keys, and a stair layout into world-space bullnose
/// polylines and solids.
/// </summary>
public static class BullnoseTreads
{
    public static void Validate(object s, int available)
    {
        // Key 210 is also the tread count used by ProfilePoints. A count of zero skips every
        // further check.
        int count = (int)StairOptions.Number(s, StringTable.GetString210());
        if (count == 0) return;
        // For example, count 2 with only one tread available throws.
        if (count < 0 || count > 2 || count > available) throw new ArgumentException(StringTable.GetString3819());
        if (StairOptions.Number(s, StringTable.GetString219()) < 0
            || StairOptions.Number(s, StringTable.GetString221()) < 0) throw new ArgumentException(StringTable.GetString3820());
        if (StairOptions.Number(s, StringTable.GetString117()) < 0) throw new ArgumentException(StringTable.GetString3821());
        // Option 3040 is what ProfilePoints reads as the first tread's wrap. When 3039 is 1 and
        // 3040 is non-zero, two treads are required.
        if (StairOptions.Number(s, StringTable.GetString3039()) == 1 && StairOptions.Number(s, StringTable.GetString3040()) != 0
            && count != 2) throw new ArgumentException(StringTable.GetString3822());
        if (StairOptions.Number(s, StringTable.GetString134()) == 1) throw new ArgumentException(StringTable.GetString3823());
        if (StairOptions.Flag(s, StringTable.GetString122()) && StairOptions.Number(s, StringTable.GetString123()) <= 0)
            throw new ArgumentException(StringTable.GetString3824());
    }
    public static bool Active(TelsaNia.Settings s, int index) => index >= 0 && index < s.BullnoseCount;
    public static int Index(StraightSettings s, StraightPart part)
    {
        if (part.Flight != 1 || part.Landing || part.FFLTread) return -1;
        // Only first-flight treads that are not landings or FFL treads get an index, and the tread
        // one rise up is index 0. For example, rise 180 and elevation 360 give round(180 / 180) =
        // 1.
        return (int)Math.Round((part.Elevation - StraightGeometry.Rise(s)) / StraightGeometry.Rise(s));
    }
    public static bool Active(StraightSettings s, StraightPart part) { int index = Index(s, part); return index >= 0 && index < s.BullnoseCount; }
    private static TreadSpec Spec(TelsaNia.Settings s, int index, Point3d c, double z)
    {
        // The index selects a flight part from the layout, and non-straight parts are rejected.
        var flights = TelsaNia.StairCommands.Layout(s, c); var part = flights[index]; if (!part.Straight) throw new ArgumentException(StringTable.GetString3825());
        // Travel is across rotated +90° when not CW and −90° when CW, so the local frame's
        // handedness follows the stair direction.
        double inward = s.CW ? -1 : 1;
        Vector3d across = new Vector3d(Math.Cos(part.Angle), Math.Sin(part.Angle), 0), travel = new Vector3d(-inward * Math.Sin(part.Angle),
            inward * Math.Cos(part.Angle), 0);
        // Start sits on the inner edge, Front behind the part position, so local y 0 is the nose
        // line. Following is the next flight's length only for the first tread of a multi-flight
        // layout. Inner and Outer are stringer edges measured from the inner edge, or 0 and the
        // full width without stringers.
        return new TreadSpec
        {
            Settings = s, Index = index, Width = s.Outer - s.Inner, Going = part.Length, Front = s.Front,
            Depth = part.Length + s.Front - s.Back, Following = index == 0 && flights.Count > 1 ? flights[1].Length : 0,
            Start = new Point3d(part.X + s.Inner * across.X - s.Front * travel.X, part.Y + s.Inner * across.Y - s.Front * travel.Y, z),
            Across = across, Travel = travel,
            Inner = s.SInnerEnabled ? TelsaNia.StairCommands.StringerRadius(s, true) - s.SInnerWidth / 2 - s.Inner : 0,
            Outer = s.SOuterEnabled ? TelsaNia.StairCommands.StringerRadius(s, false) + s.SOuterWidth / 2 - s.Inner : s.Outer - s.Inner
        };
    }
    private static TreadSpec Spec(StraightSettings s, StraightPart part, Point3d origin, double z)
    {
        // Subtracting the mapped origin cancels ToWorldPoint's translation, leaving the world
        // direction of the across vector scaled by 1 / Width. The travel direction is found the
        // same way from the tangent.
        var across = StraightStair.ToWorldPoint(s, Point3d.Origin, (part.OuterX - part.InnerX) / part.Width, (part.OuterY - part.InnerY) / part.Width, 0) - StraightStair.ToWorldPoint(s, Point3d.Origin, 0, 0, 0);
        var travel = StraightStair.ToWorldPoint(s, Point3d.Origin, part.TangentX, part.TangentY, 0) - StraightStair.ToWorldPoint(s, Point3d.Origin,
            0, 0, 0);
        // pitch[0] and pitch[1] give the inner and outer clearances from which the stringer edges
        // below are placed.
        var pitch = global::App.FieldReset.StairCalculator.GetSideClearances(s);
        // Here Front is 0 and Following is Going1 for every tread.
        return new TreadSpec
        {
            Settings = s, Index = Index(s, part), Width = part.Width, Going = part.Length, Front = 0,
            Depth = part.Length - s.Back, Following = s.Going1,
            Start = StraightStair.ToWorldPoint(s, origin, part.InnerX, part.InnerY, z), Across = across, Travel = travel,
            Inner = s.SInnerEnabled ? pitch[0] - s.SInnerWidth : 0, Outer = s.SOuterEnabled ? part.Width - pitch[1] + s.SOuterWidth : part.Width
        };
    }

    /// <summary>
    /// One tread's local frame: x runs along Across from Start and y along Travel. Inner and Outer
    /// are x positions used as path stops and split points, and Settings is read through
    /// StairOptions for either settings type.
    /// </summary>
    private sealed class TreadSpec
    {
        public object Settings;
        public int Index;
        public double Width, Depth, Following, Going, Front, Inner, Outer;
        public Point3d Start;
        public Vector3d Across, Travel;
    }

    private static List<BullnoseProfile.Vertex> ProfilePoints(TreadSpec g, double bulge, bool closed, int side = -1)
    {
        object s = g.Settings;
        // Only the first tread (index 0) can wrap.
        int mode = (int)StairOptions.Number(s, StringTable.GetString3038()); int wrap = g.Index == 0 ? (int)StairOptions.Number(s, StringTable.GetString3040()) : 0;
        // Each tread below the last adds option 221 to the projection. With count 2, index 0 gets
        // opt219 + opt221 and index 1 gets opt219.
        double projection = StairOptions.Number(s, StringTable.GetString219()) + ((int)StairOptions.Number(s, StringTable.GetString210()) - 1 - g.Index) * StairOptions.Number(s, StringTable.GetString221());
        // Option 223 reaches Path as its radius, while this method's bulge argument becomes Path's
        // inward offset.
        double inset = StairOptions.Number(s, StringTable.GetString223()); double depth = g.Depth;
        // When option 3039 is 0, depth comes from SharedDepth, the radius falls back to half depth
        // and the projection equals that radius. A first tread of two then wraps the end that mode
        // rounds (mode 0 → 1, mode 1 → 2, else 3), which satisfies Path's wrap rule.
        if (StairOptions.Number(s, StringTable.GetString3039()) == 0)
        {
            depth = BullnoseProfile.SharedDepth(g.Going, g.Front, StairOptions.Number(s, StringTable.GetString117()), StairOptions.Number(s, StringTable.GetString118()), StairOptions.Number(s, StringTable.GetString217()));
            inset = 0; projection = depth / 2;
            wrap = g.Index == 0 && StairOptions.Number(s, StringTable.GetString210()) == 2 ? mode == 1 ? 2 : mode == 0 ? 1 : 3 : 0;
        }
        // Full closed outlines come from Outline at zero offset, so the bulge argument is not used
        // there.
        if (closed && side < 0) return BullnoseProfile.Outline(g.Width, depth, projection, inset, mode, wrap,
            g.Following);
        // Stringer stops apply only to the ends that mode rounds.
        var points = BullnoseProfile.Path(g.Width, depth, projection, inset, mode, bulge, wrap, g.Following,
            mode is 0 or 2 ? g.Inner : double.NaN, mode is 1 or 2 ? g.Outer : double.NaN);
        // Side 0 keeps the piece from the path start to g.Inner, and side 1 the piece from g.Outer
        // to the end.
        if (side >= 0) return BullnoseProfile.Side(points, side == 0 ? g.Inner : g.Outer, side == 0);
        return points;
    }
    private static Polyline ProfilePolyline(TreadSpec g, double bulge, bool closed, int side = -1)
    {
        var points = ProfilePoints(g, bulge, closed, side);
        var pl = new Polyline(points.Count);
        // This is the z of Across × Travel. When it is negative the mapping mirrors the plan, so
        // bulges are negated to keep arcs on the same side of their chords.
        double transverse = g.Across.X * g.Travel.Y - g.Across.Y * g.Travel.X;
        for (int i = 0; i < points.Count; i++)
            pl.AddVertexAt(i, new Point2d(g.Start.X + points[i].X * g.Across.X + points[i].Y * g.Travel.X,
                g.Start.Y + points[i].X * g.Across.Y + points[i].Y * g.Travel.Y),
                points[i].Bulge * (transverse < 0 ? -1 : 1), 0, 0);
        pl.Elevation = g.Start.Z; pl.Closed = closed;
        // Only full outlines get bottom roles from TreadRounding, which is passed the local points
        // and width.
        if (closed && side < 0) TreadRounding.AssignBottomRoles(pl, points, g.Width);
        return pl;
    }
    /// <summary>
    /// The inset argument becomes the inward offset of the path.
    /// </summary>
    public static Polyline Curve(TelsaNia.Settings s, int index, Point3d centre, double z, double inset, bool closed)
        => ProfilePolyline(Spec(s, index, centre, z), inset, closed);
    public static Polyline Curve(StraightSettings s, StraightPart part, Point3d origin, double z,
        double inset, bool closed) => ProfilePolyline(Spec(s, part, origin, z), inset, closed);
    /// <summary>Extrudes the band between two paths from the low to the high level.</summary>
    private static Solid3d ExtrudeBetween(Polyline path, Polyline nose, double low, double high)
    {
        if (high <= low) throw new ArgumentException(StringTable.GetString3826());
        using var profile = new Polyline();
        // The path is copied forward, and its last bulge is forced to 0 so the join to the nose's
        // far end is straight.
        for (int i = path.NumberOfVertices, j = 0; j < i; j++)
            profile.AddVertexAt(j, path.GetPoint2dAt(j), j == i - 1 ? 0 : path.GetBulgeAt(j), 0, 0);
        // The nose is added in reverse, so vertex i traverses segment i−1 backward and takes its
        // negated bulge. Vertex 0 gets 0 so the closing edge back to the path start is straight;
        // for example, with three nose vertices the bulges are −b1, −b0, 0.
        for (int i = nose.NumberOfVertices - 1; i >= 0; i--)
            profile.AddVertexAt(profile.NumberOfVertices, nose.GetPoint2dAt(i), i == 0 ? 0 : -nose.GetBulgeAt(i - 1), 0, 0);
        profile.Closed = true; profile.Elevation = low;
        using var region = RailSolidBuilder.RegionOf(profile);
        var solid = new Solid3d();
        // If extrusion throws, the solid is disposed and the exception rethrown; on success the
        // caller owns it.
        try { solid.CreateExtrudedSolid(region, new Vector3d(0, 0, high - low), new SweepOptions()); return solid; }
        catch { solid.Dispose(); throw; }
    }
    public static void Riser(object s, Func<double, double, Polyline> path, double low, double high,
        List<Entity> items, List<string> layers)
    {
        // The offset is the larger of option 117 and the TreadRounding offset. Each path call must
        // return a new polyline, which this method disposes.
        double overhang = Math.Max(StairOptions.Number(s, StringTable.GetString117()), TreadRounding.ReadOffset(s));
        double height = StairOptions.Number(s, StringTable.GetString118());
        if (high <= low || height <= 0) throw new ArgumentException(StringTable.GetString3827());
        // The carcass line lies a further option-118 distance in from the upper line.
        using var upper = path(low, overhang); using var carcass = path(low, overhang + height);
        // items and layers grow in step, keeping each layer name at its entity's index. Clones are
        // added because the originals are disposed on return.
        items.Add((Entity)upper.Clone()); layers.Add(StringTable.GetString3828());
        var f = (Polyline)upper.Clone(); f.Elevation = high; items.Add(f); layers.Add(StringTable.GetString3829());
        // Carcass outlines are drawn when flag 119 is set or flag 133 is clear.
        if (StairOptions.Flag(s, StringTable.GetString119()) || !StairOptions.Flag(s, StringTable.GetString133()))
        {
            items.Add((Entity)carcass.Clone()); layers.Add(StringTable.GetString3830());
            var curve = (Polyline)carcass.Clone(); curve.Elevation = high; items.Add(curve); layers.Add(StringTable.GetString3831());
        }
        // With flag 133 a solid fills the band between the two outlines. Otherwise two vertical
        // lines rise from the first and last vertices of the upper outline to the high level.
        if (StairOptions.Flag(s, StringTable.GetString133()))
        {
            items.Add(ExtrudeBetween(upper, carcass, low, high)); layers.Add(StringTable.GetString790());
        }
        else foreach (int end in new[] { 0, upper.NumberOfVertices - 1 })
        { var p = upper.GetPoint3dAt(end); items.Add(new Line(p, new Point3d(p.X, p.Y, high))); layers.Add(StringTable.GetString3832()); }
    }
    private static void AddSteel(TreadSpec g, double flightTop, double depth, double baseLevel, List<Entity> items, List<string> layers)
    {
        object s = g.Settings;
        // A cleat on the first tread also needs the CleatConfig flag.
        bool cleat = StairOptions.Flag(s, StringTable.GetString122()) && (g.Index != 0 || CleatConfig.Flag(s, StringTable.GetString120()));
        bool steel = StairOptions.Flag(s, StringTable.GetString144());
        if (!cleat && !steel) return;
        double length = StairOptions.Number(s, StringTable.GetString141());
        double baseTop = StairOptions.Number(s, StringTable.GetString117()) + StairOptions.Number(s, StringTable.GetString118());
        double width = StairOptions.Number(s, StringTable.GetString123());
        int mode = (int)StairOptions.Number(s, StringTable.GetString3038());
        for (int side = 0; side < 2; side++)
        {
            // Mode 2 handles both sides, mode 0 only side 0 and mode 1 only side 1, matching the
            // ends Path rounds.
            if (mode != 2 && mode != side) continue;
            string edge = side == 0 ? StringTable.GetString954() : StringTable.GetString953();
            if (steel)
            {
                // A steel riser counts as present when cleats are made or option 147 is 1, 2 or 4.
                // Its thickness is option 123 under flag 122, else option 141, and the front inset
                // is option 142 negated.
                double steelInset = BullnoseProfile.SteelInset(
                    -StairOptions.Number(s, StringTable.GetString142()), StairOptions.Number(s, StringTable.GetString117()),
                    StairOptions.Number(s, StringTable.GetString118()), cleat
                    || StairOptions.Number(s, StringTable.GetString147()) == 1 || StairOptions.Number(s, StringTable.GetString147()) == 2
                    || StairOptions.Number(s, StringTable.GetString147()) == 4, StairOptions.Flag(s, StringTable.GetString122())
                    ? StairOptions.Number(s, StringTable.GetString123()) : StairOptions.Number(s, StringTable.GetString141()));
                // The closed side piece at this offset is extruded downward by length from the
                // spec's level.
                using var shape = ProfilePolyline(g, steelInset, true, side);
                using var region = RailSolidBuilder.RegionOf(shape);
                var solid = new Solid3d();
                // If the extrusion or either following call throws, the solid is disposed and the
                // exception rethrown.
                try
                {
                    solid.CreateExtrudedSolid(region, new Vector3d(0, 0, -length), new SweepOptions());
                    Licensing.StairBuilder2.BuildStair(solid, shape, length);
                    Licensing.BoltHoleTool.SetSurface(solid, flightTop, length);
                    items.Add(solid); layers.Add(StringTable.GetString3833() + edge + StringTable.GetString814());
                }
                catch { solid.Dispose(); throw; }
            }
            if (cleat)
            {
                // A first-tread cleat starts at baseLevel, raised by option 127 under flag 126.
                // Later treads start one rise (depth) below flightTop plus option 125.
                double low = g.Index == 0 ? baseLevel + (StairOptions.Flag(s, StringTable.GetString126())
                    ? StairOptions.Number(s, StringTable.GetString127()) : 0) : flightTop - depth + StairOptions.Number(s, StringTable.GetString125());
                // The top stops length plus option 74 under flightTop, and ExtrudeBetween throws
                // unless this is above low.
                double high = flightTop - length - StairOptions.Number(s, StringTable.GetString74());
                using var outer = ProfilePolyline(g, baseTop, false, side); using var inner = ProfilePolyline(g, baseTop + width, false, side);
                items.Add(ExtrudeBetween(outer, inner, low, high)); layers.Add(StringTable.GetString3834() + edge + StringTable.GetString814());
            }
        }
    }
    /// <summary>
    /// Applies the same side and offset rules as AddSteel, but returns polylines instead of solids;
    /// on failure every polyline made so far is disposed.
    /// </summary>
    private static List<Polyline> PreviewPaths(TreadSpec g)
    {
        var list = new List<Polyline>();
        try
        {
            object s = g.Settings; int mode = (int)StairOptions.Number(s, StringTable.GetString3038());
            double baseTop = StairOptions.Number(s, StringTable.GetString117()) + StairOptions.Number(s, StringTable.GetString118());
            for (int side = 0; side < 2; side++)
            {
                if (mode != 2 && mode != side) continue;
                if (StairOptions.Flag(s, StringTable.GetString144()))
                    list.Add(ProfilePolyline(g, BullnoseProfile.SteelInset(-StairOptions.Number(s, StringTable.GetString142()),
                        StairOptions.Number(s, StringTable.GetString117()), StairOptions.Number(s, StringTable.GetString118()), StairOptions.Flag(s, StringTable.GetString122()) && (g.Index != 0
                        || CleatConfig.Flag(s, StringTable.GetString120())) || StairOptions.Number(s, StringTable.GetString147()) == 1
                        || StairOptions.Number(s, StringTable.GetString147()) == 2 || StairOptions.Number(s, StringTable.GetString147()) == 4, StairOptions.Flag(s, StringTable.GetString122())
                        ? StairOptions.Number(s, StringTable.GetString123()) : StairOptions.Number(s, StringTable.GetString141())), true, side));
                if (StairOptions.Flag(s, StringTable.GetString122()) && (g.Index != 0 || CleatConfig.Flag(s, StringTable.GetString120())))
                { list.Add(ProfilePolyline(g, baseTop, false, side)); list.Add(ProfilePolyline(g, baseTop + StairOptions.Number(s, StringTable.GetString123()), false, side)); }
            }
            return list;
        }
        catch { foreach (var item in list) item.Dispose(); throw; }
    }
    /// <summary>Steel and cleat paths for a preview; the caller disposes the polylines.</summary>
    public static List<Polyline> SteelPreview(TelsaNia.Settings s, int index, Point3d centre)
        => PreviewPaths(Spec(s, index, centre, 0));
    public static List<Polyline> SteelPreview(StraightSettings s, StraightPart part)
        => PreviewPaths(Spec(s, part, Point3d.Origin, 0));
    public static void Steel(TelsaNia.Settings s, int index, Point3d centre, List<Entity> items, List<string> layers)
    {
        // Example: Base 0, Height 3000 and Count 15 give a rise of 187.5, so index 0 tops out
        // 187.5 − Finish above centre.Z. One rise is passed on as the cleat depth.
        double top = centre.Z + s.Base + (index + 1) * s.Height / (s.Count + 1) - s.Finish;
        AddSteel(Spec(s, index, centre, top), top, s.Height / (s.Count + 1), centre.Z + s.Base, items, layers);
    }
    public static void Steel(StraightSettings s, StraightPart part, Point3d origin, List<Entity> items, List<string> layers)
    {
        // The spec's level, Elevation − Finish, is mapped through ToWorldPoint together with
        // origin.
        double top = origin.Z + s.Base + part.Elevation - s.Finish;
        AddSteel(Spec(s, part, origin, part.Elevation - s.Finish), top, StraightGeometry.Rise(s), origin.Z + s.Base,
            items, layers);
    }
}

/// <summary>Stringer cut ranges beneath bullnose treads.</summary>
public static class BullnoseStringerRules
{
    /// <summary>
    /// Start and End bound a run along the stringer. Above is the tread top less finish, steel and
    /// clearance, or negative infinity for the single inner cut.
    /// </summary>
    public sealed class Cut
    {
        public double Start, End, Above;
        public Cut(double start, double end, double above) { Start = start; End = end; Above = above; }
    }

    /// <summary>Cut ranges for a stringer under bullnose treads. Mode 0 is off, 1 is outer, 2 is inner.</summary>
    public static List<Cut> Cuts(int mode, int count, double[] goings, double[] tops, bool wrap,
        double finish, double steel, double setback, double riserFinish, double riserSteel, double clearance)
    {
        // Mode 0 returns an empty list before any validation.
        var cuts = new List<Cut>(); if (mode == 0) return cuts;
        if (mode is < 0 or > 2 || count is < 1 or > 2 || goings.Length < count || tops.Length < count || clearance < 0)
            throw new ArgumentException(StringTable.GetString3835());
        if (mode == 2)
        {
            // For example, goings 250 and 250 with wrap, setback 20 and riser finishes 10 and 5
            // give 500 − 35 = 465.
            double innerGoing = goings[0] + (wrap && count == 2 ? goings[1] : 0) - setback - riserFinish - riserSteel;
            if (innerGoing <= 0) throw new ArgumentException(StringTable.GetString3836());
            // -1e6 acts as an open start before the first tread.
            cuts.Add(new Cut(-1e6, innerGoing, double.NegativeInfinity)); return cuts;
        }
        // Outer cuts are consecutive, each ending at the cumulative going plus setback and riser
        // finish. For example, goings [250, 250], setback 20 and riser finish 10 give (−1e6, 280)
        // and (280, 530).
        double start = -1e6; double run = 0;
        for (int i = 0; i < count; i++)
        {
            if (goings[i] <= 0) throw new ArgumentException(StringTable.GetString3837());
            run += goings[i];
            double end = run + setback + riserFinish; cuts.Add(new Cut(start, end,
                tops[i] - finish - steel - clearance));
            start = end;
        }
        return cuts;
    }
}
