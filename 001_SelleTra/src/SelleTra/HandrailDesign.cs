/*
 * Builds a staircase handrail from an XML settings node and the staircase model. Attach adds the
 * settings tabs. Paths turns the development sections into one or more centrelines in a developed
 * plane, where X is the along-rake station and Y is the height, and adds the end returns. It takes
 * a manual edit, HandrailBuilder output or FitCentreline's own fit, in that order of preference.
 * Emit samples each centreline and sweeps profile sections along the plan into outlines and
 * solids, appending every entity to items with its layer name at the same index in layers.
 * BaseCentre and AtForStem reuse the same fitting to answer centreline and height queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App.FieldReset;
using IxteRo;
using NorvaRo;
using Licensing;
using Section = NorvaRo.Section;

namespace SelleTra;

public static class HandrailDesign
{
    /// <summary>
    /// Returns true when the handrail is switched off, extends through the stile, has an end type
    /// other than choice 2 ("Sloped" in Attach), or has any positive end landing or end slope
    /// value; with every default it returns false.
    /// </summary>
    public static bool Enabled(XElement c)
    {
        return !Workflow.ReadBool(c, "on", true)
            || Workflow.ReadBool(c, "stile", false)
            || HandrailBuilder.GetFlagState(c) != 2
            || Workflow.ReadDouble(c, "rail-end-landing", 0) > 0
            || Workflow.ReadDouble(c, "rail-end-slope", 0) > 0
            || Workflow.ReadDouble(c, "r-end-landing", 0) > 0
            || Workflow.ReadDouble(c, "r-end-slope", 0) > 0;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the "tops" lookup is one alternative; the null
    /// check keeps a missing "tops" element from throwing.
    /// </summary>
    public static bool Needs(XElement set)
    {
        return Enabled(set.Element("handrail"))
            || set.Element("tops") != null && set.Element("tops").Elements("top").Any(static t => (string)t.Attribute("layer") == "handrail");
    }

    /// <summary>
    /// Control keys match the setting names read elsewhere in this class, so a renamed key silently
    /// falls back to the ReadBool/ReadDouble default; the trailing numbers are vertical positions
    /// on the tab.
    /// </summary>
    public static void Attach(SettingsForm f, XElement c)
    {
        TabPage p = f.Tab("Handrail");
        f.AddCheck(p, "on", "Generate handrail", Workflow.ReadBool(c, "on", true), 18);
        f.AddCheck(p, "stile", "Extend through stile", Workflow.ReadBool(c, "stile", false), 65);
        // The stored flag state is used directly as the selected index, so 0, 1 and 2 map to
        // Square, Landing and Sloped.
        f.AddChoice(p, "end-type", new[] { "Square", "Landing", "Sloped" }, HandrailBuilder.GetFlagState(c), 112);
        f.AddNumber(p, "rail-end-landing", "Rail end landing (mm)", Workflow.ReadDouble(c, "rail-end-landing", 100), 0, 1000, 166);
        f.AddNumber(p, "rail-end-slope", "Rail end slope (mm/m)", Workflow.ReadDouble(c, "rail-end-slope", 0), 0, 10000, 218);
        // Runs once immediately so the enabled state matches the stored choice, then again on
        // every selection change: slope is editable only for "Landing" (index 1), landing length
        // for anything but "Sloped" (index 2).
        Action state = null;
        state = () =>
        {
            ((Control)f.Numbers["rail-end-slope"]).Enabled = ((ListControl)f.Choices["end-type"]).SelectedIndex == 1;
            ((Control)f.Numbers["rail-end-landing"]).Enabled = ((ListControl)f.Choices["end-type"]).SelectedIndex != 2;
        };
        f.Choices["end-type"].SelectedIndexChanged += (sender, e) => state();
        state();
        f.Help(p, "Extend prolongs the handrail through into the opposite flight, or on the stile as a landing, beyond the uncollared end. Landing lengthens the straight far end by an added vertical drop; Sloped omits it and angles that end by the rail-end slope, a higher handrail meeting the return at a rising cut.", 280);

        // Both return tabs share one layout; the prefix makes the keys that AddEndReturn and
        // PlanPointAt read, such as "r-start-length" or "r-end-type".
        foreach (string prefix in new[] { "r-start", "r-end" })
        {
            string title = prefix == "r-start" ? "Return End A" : "Return End B";
            p = f.Tab(title);
            f.AddNumber(p, prefix + "-length", title + " length (mm)", Workflow.ReadDouble(c, prefix + "-length", 0), 0, 10000, 18);
            // The type is stored as a number; value 1 ("Bottom Raking") makes PlanPointAt follow
            // the plan curvature past the path end.
            f.AddChoice(p, prefix + "-type", new[] { "Handrail", "Bottom Raking" }, (int)Workflow.ReadDouble(c, prefix + "-type", 0), 68);
            f.AddCheck(p, prefix + "-secat", "Secure at level", Workflow.ReadBool(c, prefix + "-secat", false), 112);
            // Only value 1 ("Square") makes AddEndReturn add the vertical drop of "-let-drop".
            f.AddChoice(p, prefix + "-let-type", new[] { "Joggled", "Square" }, (int)Workflow.ReadDouble(c, prefix + "-let-type", 0), 158);
            f.AddNumber(p, prefix + "-let-drop", "Drop below handrail (mm)", Workflow.ReadDouble(c, prefix + "-let-drop", 150), 1, 3000, 205);
            f.AddNumber(p, prefix + "-radius", "Curved radius (mm)", Workflow.ReadDouble(c, prefix + "-radius", 50), 0, 1000, 252);
            f.Help(p, "A return joins its rail to the opposite handrail by raked bottom rail, curving to the designed junction radius. Bottom raking is the upper rail continuous past the end. Joggled lowers the joining rake by the drop; Square cuts level. Rail routing is calculated after both returns return their start datum and end position.", 315);
        }
    }

    private static RailVertex MakeVertex(Point2d point, double bulge = 0) => new() { Point = point, Bulge = bulge };
    /// <summary>
    /// Builds new vertex objects with the same point and bulge, so the copy can be edited without
    /// changing the source list.
    /// </summary>
    private static List<RailVertex> CopyVertices(IEnumerable<RailVertex> vertices) => vertices.Select(static v => MakeVertex(v.Point, v.Bulge)).ToList();

    /// <summary>
    /// Accumulates station f over the plan parts and records where curved geometry ends; with parts
    /// of 1000 straight then a 500 arc the result is 1500. Polyline distances are divided by
    /// DistanceScale to convert them to station units, and for a reversed part the distance is
    /// measured back from the part's far end.
    /// </summary>
    public static double LastRadius(Model m)
    {
        double f = 0;
        double result = -1;
        foreach (RoutePart part in m.Plan.Parts)
        {
            if (part.Curve is Arc)
                result = f + part.Length;
            else if (part.Curve is Polyline poly)
                for (int i = 0; i < poly.NumberOfVertices - 1; i++)
                    if (Math.Abs(poly.GetBulgeAt(i)) > 1e-10)
                    {
                        double d = part.Reverse
                            ? part.Length - poly.GetDistanceAtParameter(i) / part.DistanceScale
                            : poly.GetDistanceAtParameter(i + 1) / part.DistanceScale;
                        result = Math.Max(result, f + d);
                    }
            f += part.Length;
        }
        // A result still at -1 means no arc or bulged segment was found, so the stile extension
        // has nowhere to stop.
        return result < 0 ? throw new ArgumentException("A handrail with stiles needs at least one radiused plan line.") : result;
    }

    private static List<Section> ClipSections(Model model, double startStation, double endStation, bool includeLandings)
    {
        List<Section> result = [];
        // Landing sections are kept only when landings are requested or the section is flagged
        // FFLTread.
        foreach (Section s in model.Development.Sections)
            if (includeLandings || !s.Landing || s.FFLTread)
                for (int j = 0; j < s.Points.Count - 1; j++)
                {
                    Point2d a = s.Points[j];
                    Point2d b = s.Points[j + 1];
                    // Each section segment is clipped to the station window [startStation, endStation]. Pieces shorter
                    // than 0.001 are dropped, and the ends are interpolated on the segment's
                    // slope.
                    double startX = Math.Max(startStation, a.X), endX = Math.Min(endStation, b.X);
                    if (endX - startX >= 0.001)
                    {
                        // No division by zero here: startX >= a.X and endX <= b.X, so passing the
                        // 0.001 test guarantees b.X - a.X >= 0.001. Example: window [200,800] and
                        // segment (100,0)-(300,200) give slope 1 and the piece
                        // (200,100)-(300,200).
                        double slope = (b.Y - a.Y) / (b.X - a.X);
                        result.Add(new()
                        {
                            Landing = s.Landing,
                            FFLTread = s.FFLTread,
                            Points = [new(startX, a.Y + ((startX - a.X) * slope)), new(endX, a.Y + ((endX - a.X) * slope))]
                        });
                    }
                }
        return result;
    }

    private static List<RailVertex> FitCentreline(Model model, XElement settings, double startStation, double endStation, bool wholeFlight, bool sharp = false)
    {
        List<Section> fitted = ClipSections(model, startStation, endStation, wholeFlight);
        if (fitted.Count == 0) throw new ArgumentException("The handrail's along-rake project limits do not cover the staircase.");
        double depth = RailProfiles.Depth(settings, "handrail");
        // Subtracts half the rail depth scaled by sqrt(1+slope²) to turn the perpendicular
        // half-depth into a vertical offset. With depth 50 and slope 0.75, 25 × 1.25 = 31.25, so
        // the 1100 default becomes 1068.75.
        List<Section> offsets = Workflow.OffsetSections(fitted, (up, slope) =>
            Workflow.ReadDouble(settings, up ? "offset-up" : "offset-below", up ? 1100 : 900)
                - depth / 2 * Math.Sqrt(1 + slope * slope));
        // The single developed run is used unless the flag is 1, the whole flight is fitted and
        // the up and below offsets differ by 0.001 or more.
        if (HandrailBuilder.GetFlagState(settings) != 1 || !wholeFlight || Math.Abs(Workflow.ReadDouble(settings, "offset-up", 1100)
            - Workflow.ReadDouble(settings, "offset-below", 900)) < 0.001)
        {
            List<RailVertex> pts = RailProfiles.DevelopSections(model, offsets, startStation, endStation);
            return sharp ? pts : JunctionRadii.Round(pts, settings, "handrail", Workflow.ReadDouble(settings, "radius", 100));
        }

        // Consecutive sections with the same Landing value form a block that flush develops on its
        // own. Necks records the vertex indices on both sides of any gap between blocks, so they
        // can later receive junction radii.
        List<RailVertex> points = [];
        List<int> necks = [];
        List<Section> block = [];
        Action flush = () =>
        {
            if (block.Count == 0) return;
            List<RailVertex> d = NorvaRo.Develop.RailProfile(block, 0, 0, 0);
            double end = Workflow.ReadDouble(settings, "rail-end-slope", 0);
            // When a landing block follows earlier points and rail-end-slope is positive, the
            // earlier run is cut back by that amount. Example: last X 3000 and slope value 200
            // give a landing station of 2800; the walk back finds the segment spanning 2800,
            // interpolates its height, drops later points and starts the landing block at X 2800.
            if (points.Count > 1 && block[0].Landing && end > 0.001)
            {
                double landing = points[^1].Point.X - end;
                if (landing <= points[0].Point.X + 0.001)
                    throw new ArgumentException("The returned end is longer than this straight handrail section.");
                int s = points.Count - 2;
                while (s > 0 && points[s].Point.X >= landing) s--;
                Point2d a = points[s].Point, b = points[s + 1].Point;
                if (b.X - a.X < 0.001) throw new ArgumentException("Cannot calculate the returned end on the inclined face.");
                double y = a.Y + (b.Y - a.Y) * (landing - a.X) / (b.X - a.X);
                points.RemoveRange(s + 1, points.Count - s - 1);
                points.Add(MakeVertex(new Point2d(landing, y)));
                d[0].Point = new Point2d(landing, d[0].Point.Y);
            }
            // A jump of more than 0.001 between blocks marks both the last old index and the first
            // new index as a neck.
            if (points.Count > 0 && points[^1].Point.GetDistanceTo(d[0].Point) > 0.001)
            { necks.Add(points.Count - 1); necks.Add(points.Count); }
            foreach (RailVertex v in d)
                if (points.Count == 0 || points[^1].Point.GetDistanceTo(v.Point) > 0.001)
                    points.Add(MakeVertex(v.Point));
            block.Clear();
        };
        foreach (Section s in offsets)
        {
            // A change in Landing closes the current block before the new section starts the next
            // one.
            if (block.Count > 0 && block[^1].Landing != s.Landing) flush();
            block.Add(s);
        }
        flush();
        if (sharp)
            return points;

        // The XElement copy constructor makes a deep copy, so the extra handrail junctions for
        // each interior neck are added to links and not to the caller's settings. Each uses
        // rail-end-landing as its radius and is skipped when a handrail junction with the same
        // index already exists.
        XElement links = new(settings);
        XElement joints = links.Element("junctions");
        if (joints == null) links.Add(joints = new XElement("junctions"));
        foreach (int index in necks.Distinct())
            if (index > 0 && index < points.Count - 1
                && !joints.Elements("junction").Any(x => (string)x.Attribute("layer") == "handrail"
                    && (int)Workflow.ReadDouble(x, "index", 0) == index))
                joints.Add(new XElement("junction", new XAttribute("layer", "handrail"), new XAttribute("index", index),
                    new XAttribute("vertices", points.Count), new XAttribute("radius", Workflow.ReadDouble(settings, "rail-end-landing", 100)),
                    new XAttribute("datum", true)));
        // The finally block runs even when rounding throws. It removes from the original settings
        // any handrail junction whose index has no match in the copy's junction list.
        try { return JunctionRadii.Round(points, links, "handrail", Workflow.ReadDouble(settings, "radius", 100)); }
        finally
        {
            if (settings.Element("junctions") != null)
                foreach (XElement x in settings.Element("junctions").Elements("junction")
                    .Where(x => (string)x.Attribute("layer") == "handrail").ToList())
                    if (!joints.Elements("junction").Any(y => (string)y.Attribute("layer") == "handrail"
                        && Workflow.ReadDouble(y, "index", 0) == Workflow.ReadDouble(x, "index", 0))) x.Remove();
        }
    }
    /// <summary>
    /// Uses the same vertical offsets as FitCentreline but always includes landing sections, and
    /// leaves the path building to HandrailBuilder.
    /// </summary>
    internal static HandrailBuilder.HandrailResult BuildRoutePaths(Model model, XElement set, double startStation, double endStation, bool sharp = false)
    {
        XElement c = set.Element("handrail");
        double depth = RailProfiles.Depth(c, "handrail");
        List<Section> offsets = Workflow.OffsetSections(ClipSections(model, startStation, endStation, true), (up, slope) =>
            Workflow.ReadDouble(c, up ? "offset-up" : "offset-below", up ? 1100 : 900) - depth / 2 * Math.Sqrt(1 + slope * slope));
        return HandrailBuilder.BuildHandrail(model, set, offsets, sharp);
    }

    /// <summary>
    /// Fits the handrail up to the last plan radius when it extends through the stile, otherwise
    /// over the whole plan, with no end returns added. The HandrailBuilder route must yield exactly
    /// one path.
    /// </summary>
    public static List<RailVertex> BaseCentre(Model m, XElement c, bool sharp = false)
    {
        if (HandrailBuilder.HasNoFlag(c) && Workflow.ReadBool(c, "on", true))
        {
            // A fresh "set" wrapping a copy of c gives BuildRoutePaths the element layout it
            // reads, without moving c from its own parent.
            HandrailBuilder.HandrailResult fit = BuildRoutePaths(m, new XElement("set", new XElement(c)), 0, Workflow.ReadBool(c, "stile", false) ? LastRadius(m) : m.Plan.Length, sharp);
            if (fit.Paths.Count != 1)
                throw new ArgumentException("The selected handrail profile yields more than one continuous rail centreline.");
            return fit.Paths[0].Vertices;
        }
        return FitCentreline(m, c, 0, Workflow.ReadBool(c, "stile", false) ? LastRadius(m) : m.Plan.Length, true, sharp);
    }


    public static List<Path> Paths(Model m, XElement set)
    {
        XElement h = set.Element("handrail");
        // With the stile option the rail stops at the end of the last curved plan part; see
        // LastRadius.
        double end = Workflow.ReadBool(h, "stile", false) ? LastRadius(m) : m.Plan.Length;
        List<double[]> intervals = [];
        // When the handrail is on, one interval spans the whole run. Otherwise the non-landing
        // pieces are merged into touching runs: [0,300], [300,600] and [900,1200] become [0,600]
        // and [900,1200].
        if (Workflow.ReadBool(h, "on", true))
            intervals.Add(new[] { 0.0, end });
        else
            foreach (Section s in ClipSections(m, 0, end, false))
            {
                double a = s.Points[0].X;
                double b = s.Points.Last().X;
                if (intervals.Count > 0 && Math.Abs(intervals.Last()[1] - a) < 0.001) intervals.Last()[1] = b;
                else intervals.Add(new[] { a, b });
            }
        if (intervals.Count == 0) throw new ArgumentException("No enabled handrail covers this flight.");

        // A manual development edit, if present, overrides all fitting and is returned as one path
        // from the first interval's start to the last interval's end, without end returns. The
        // polyline is disposed in the finally block once its points and bulges are copied into new
        // vertices.
        Polyline manual = DevelopmentEdits.Read(set, "handrail", m.Plan.Length);
        try
        {
            if (manual != null)
            {
                List<RailVertex> mv = [.. Enumerable.Range(0, manual.NumberOfVertices).Select(i => MakeVertex(manual.GetPoint2dAt(i), manual.GetBulgeAt(i)))];
                return [new Path { Start = intervals.First()[0], End = intervals.Last()[1], Vertices = mv }];
            }
        }
        finally { manual?.Dispose(); }

        if (HandrailBuilder.HasNoFlag(h) && Workflow.ReadBool(h, "on", true))
        {
            // The start return goes on the first path and the end return on the last; with a
            // single path both are added to the same vertex list.
            HandrailBuilder.HandrailResult f = BuildRoutePaths(m, set, 0, end);
            if (f.Paths.Count > 0)
            {
                AddEndReturn(f.Paths[0].Vertices, h, "r-start", true);
                AddEndReturn(f.Paths[^1].Vertices, h, "r-end", false);
            }
            return f.Paths;
        }

        List<Path> result = [];
        for (int i = 0; i < intervals.Count; i++)
        {
            double start = intervals[i][0], finish = intervals[i][1];
            // wholeFlight is the "on" value, so only the single full interval takes the
            // landing-aware branch of FitCentreline.
            List<RailVertex> v = FitCentreline(m, h, start, finish, Workflow.ReadBool(h, "on", true), false);
            if (i == 0) AddEndReturn(v, h, "r-start", true);
            if (i == intervals.Count - 1) AddEndReturn(v, h, "r-end", false);
            result.Add(new Path { Start = start, End = finish, Vertices = v });
        }

        return result;
    }

    /// <summary>
    /// Extends the centreline horizontally by the return length in the direction of the end
    /// segment, then fillets the new corner. Example: end point (1000,900) and neighbour (800,750)
    /// give slope 0.75, so a 300 return ends at (1300,1125), or at (1300,900) when "Secure at
    /// level" is set. The optional vertical drop is added afterwards even when the length is zero.
    /// The list needs at least two vertices.
    /// </summary>
    private static void AddEndReturn(List<RailVertex> vertices, XElement settings, string prefix, bool atStart)
    {
        double length = Workflow.ReadDouble(settings, prefix + "-length", 0), radius = Workflow.ReadDouble(settings, prefix + "-radius", 50);
        if (length > 0)
        {
            Point2d p = atStart ? vertices[0].Point : vertices[^1].Point;
            Point2d q = atStart ? vertices[1].Point : vertices[^2].Point;
            double spacing = p.X - q.X;
            double slope = (p.Y - q.Y) / spacing;
            if (Math.Abs(spacing) < 0.001) throw new ArgumentException("End returns need a sloping rail plane.");
            double dx = atStart ? -length : length;
            // "Secure at level" keeps the return level. Otherwise the return follows the rail slope.
            double dy = Workflow.ReadBool(settings, prefix + "-secat", false) ? 0 : slope * dx;
            vertices.Insert(atStart ? 0 : vertices.Count, MakeVertex(new Point2d(p.X + dx, p.Y + dy)));
            // After the insert, the former end vertex sits at index 1 from the start or at Count-2
            // from the end, which is the corner to round.
            FilletCorner(vertices, atStart ? 1 : vertices.Count - 2, radius);
        }
        if (Workflow.ReadDouble(settings, prefix + "-let-type", 0) != 1) return;
        Point2d end = atStart ? vertices[0].Point : vertices[^1].Point;
        // The drop vertex goes straight below the current end, which already includes any return
        // added above.
        vertices.Insert(atStart ? 0 : vertices.Count, MakeVertex(new Point2d(end.X, end.Y - Workflow.ReadDouble(settings, prefix + "-let-drop", 150))));
        FilletCorner(vertices, atStart ? 1 : vertices.Count - 2, radius);
    }

    /// <summary>
    /// Replaces corner b by the tangent point on the incoming leg, which carries bulge
    /// tan(angle/4), and inserts the tangent point on the outgoing leg. The signed atan2 angle
    /// gives the bulge the sign of the turn. Example: a 90° turn with radius 50 puts both tangent
    /// points 50 from b, with bulge tan(22.5°) ≈ 0.414. A zero radius or a straight corner leaves
    /// the list unchanged.
    /// </summary>
    private static void FilletCorner(List<RailVertex> vertices, int index, double radius)
    {
        if (radius <= 0) return;
        Point2d a = vertices[index - 1].Point, b = vertices[index].Point, c = vertices[index + 1].Point;
        Vector2d u = (b - a).GetNormal(), v = (c - b).GetNormal();
        double angle = Math.Atan2(u.X * v.Y - u.Y * v.X, u.DotProduct(v));
        if (Math.Abs(angle) < 1e-7) return;
        // The neighbouring arc would be broken by moving its end vertex, so a corner next to an
        // existing bulge is rejected.
        if (Math.Abs(vertices[index - 1].Bulge) > 1e-9 || Math.Abs(vertices[index].Bulge) > 1e-9)
            throw new ArgumentException("The selected return end intersects an existing joint radius.");
        double tangent = radius * Math.Tan(Math.Abs(angle) / 2);
        if (tangent >= Math.Min(a.GetDistanceTo(b), b.GetDistanceTo(c)) - 0.001)
            throw new ArgumentException("The end return is too short for the selected joint radius.");
        vertices[index] = MakeVertex(b - u * tangent, Math.Tan(angle / 4));
        vertices.Insert(index + 1, MakeVertex(b + v * tangent));
    }

    /// <summary>
    /// Returns the signed plan curvature 1/R at a station nudged 1e-5 into the path: forward at a
    /// start, backward at an end. Straight parts and straight polyline segments return 0. The sign
    /// follows the arc normal or bulge and flips for reversed parts.
    /// </summary>
    private static double PlanCurvature(Model model, double distance, bool beforeStart)
    {
        double station = Math.Max(0, Math.Min(model.Plan.Length, distance + (beforeStart ? 1e-5 : -1e-5)));
        RoutePart p = model.Plan.Part(station, out double parameter);
        parameter = Math.Max(0, Math.Min(p.Length, parameter));
        if (p.Curve is Arc arc) return arc.Normal.Z * (p.Reverse ? -1 : 1) / arc.Radius;
        if (p.Curve is not Polyline curve) return 0;
        double d = curve.GetParameterAtDistance((p.Reverse ? p.Length - parameter : parameter) * p.DistanceScale);
        // The parameter's integer part is the segment index, clamped so the last vertex maps to
        // the final segment.
        int i = Math.Max(0, Math.Min(curve.NumberOfVertices - 2, (int)Math.Floor(d)));
        if (Math.Abs(curve.GetBulgeAt(i)) < 1e-9) return 0;
        using CircularArc3d a = curve.GetArcSegmentAt(i);
        return Math.Sign(curve.GetBulgeAt(i)) * curve.Normal.Z * (p.Reverse ? -1 : 1) / a.Radius;
    }

    private static Point3d PlanPointAt(Model model, XElement settings, Path path, double distance, out Vector3d tangent)
    {
        // Inside the path, the tangent is read 1e-5 inside at either end so it belongs to the
        // path's own plan part. Outside, the point is extrapolated from the nearer end, with
        // offset negative before the start.
        if (distance >= path.Start - 1e-8 && distance <= path.End + 1e-8)
        {
            double station = Math.Max(path.Start, Math.Min(path.End, distance <= path.Start + 1e-8 ? distance + 1e-5 : distance >= path.End - 1e-8 ? distance - 1e-5 : distance));
            tangent = model.Plan.Tangent(station);
            return model.Plan.At(distance);
        }
        bool before = distance < path.Start;
        double anchor = before ? path.Start : path.End, offset = distance - anchor;
        Point3d p = model.Plan.At(anchor);
        tangent = model.Plan.Tangent(Math.Max(path.Start, Math.Min(path.End, anchor + (before ? 1e-5 : -1e-5))));
        tangent = new Vector3d(tangent.X, tangent.Y, 0).GetNormal();
        // Only a "Bottom Raking" return (type 1) follows the plan curvature; any other type
        // continues straight along the end tangent.
        double kappa = Workflow.ReadDouble(settings, (before ? "r-start" : "r-end") + "-type", 0) == 1 ? PlanCurvature(model, anchor, before) : 0;
        if (Math.Abs(kappa) < 1e-12) return p + tangent * offset;
        Vector3d left = Vector3d.ZAxis.CrossProduct(tangent);
        // Point on the osculating circle. Example: kappa 0.01 (R = 100) and offset 157.08, a
        // quarter turn, give q = p + 100·tangent + 100·left, and the new tangent equals left.
        Point3d q = p + tangent * (Math.Sin(kappa * offset) / kappa) + left * ((1 - Math.Cos(kappa * offset)) / kappa);
        tangent = tangent * Math.Cos(kappa * offset) + left * Math.Sin(kappa * offset);
        return q;
    }

    /// <summary>
    /// Collects polyline parameters: every vertex, the exact crossing of each regular station and
    /// cut, and refinement points where the curve bends. Each parameter becomes a sample with a
    /// direction and mitre factor. Because cut stations are inserted exactly, SplitAtCuts can later
    /// find them within 1e-6.
    /// </summary>
    internal static List<HandrailSample> SampleHandrail(Model model, XElement settings, Path path, double[] cuts)
    {
        List<RailVertex> v = path.Vertices;
        List<HandrailSample> result = [];
        using Polyline p = Workflow.Poly(v, 0, 0);
        SortedSet<double> parameters = [];
        for (int k = 0; k < v.Count; k++) parameters.Add(k);
        foreach (double station in RailSampling.RegularStations(model).Concat(cuts))
            for (int k = 0; k < v.Count - 1; k++)
            {
                double a = v[k].Point.X, b = v[k + 1].Point.X;
                // Stations within 1e-7 of a segment end are skipped, because the vertex parameter
                // already covers them.
                if (station <= Math.Min(a, b) + 1e-7 || station >= Math.Max(a, b) - 1e-7) continue;
                double lo = k, hi = k + 1;
                // bisection: the monotone along-rake coordinate along a segment
                for (int it = 0; it < 40; it++)
                {
                    double mid = (lo + hi) / 2;
                    // The comparison with b > a picks the correct half for both rising and falling
                    // X, and 40 halvings narrow the parameter to about 1e-12.
                    if (p.GetPointAtParameter(mid).X < station == b > a) lo = mid; else hi = mid;
                }
                parameters.Add((lo + hi) / 2);
            }
        Action<double, double, int> refine = null;
        // Splits a span until its midpoint lies within 0.5 of the chord midpoint and the end
        // tangents differ by no more than 2°. It throws past depth 20 or 2000 parameters so a
        // degenerate curve cannot recurse without end.
        refine = (lo, hi, depth) =>
        {
            double mid = (lo + hi) / 2;
            Point3d a = p.GetPointAtParameter(lo), b = p.GetPointAtParameter(hi),
                    m = p.GetPointAtParameter(mid);
            Vector3d a2 = p.GetFirstDerivative(lo + Math.Min(1e-7, (hi - lo) / 100)).GetNormal();
            Vector3d b2 = p.GetFirstDerivative(hi - Math.Min(1e-7, (hi - lo) / 100)).GetNormal();
            if ((m - (a + (b - a) / 2)).Length <= 0.5 && a2.GetAngleTo(b2) <= 2 * Math.PI / 180)
                return;
            if (depth >= 20 || parameters.Count > 2000)
                throw new ArgumentException("The handrail could not be sampled accurately enough.");
            parameters.Add(mid);
            refine(lo, mid, depth + 1);
            refine(mid, hi, depth + 1);
        };
        // The spans are copied to an array first because refine adds to the set, which must not
        // change while it is being enumerated.
        double[] span = [.. parameters];
        for (int k = 0; k < span.Length - 1; k++) refine(span[k], span[k + 1], 0);
        foreach (double d in parameters)
        {
            Point3d q = p.GetPointAtParameter(d);
            double index = Math.Max(0, Math.Min(v.Count - 1, d));
            Vector3d derivative = p.GetFirstDerivative(index).GetNormal();
            Vector2d tangent = new Vector2d(derivative.X, derivative.Y).GetNormal();
            double factor = 1;
            // At interior vertices the direction becomes the bisector of the incoming and outgoing
            // tangents, and Mitre = 1/cos(half the turn) widens the section to match; a 30° turn
            // gives about 1.035.
            if (d > 1e-6 && d < v.Count - 1 - 1e-6 && Math.Abs(d - Math.Round(d)) < 1e-7)
            {
                Vector3d before = p.GetFirstDerivative(d - 1e-6).GetNormal();
                Vector3d after = p.GetFirstDerivative(d + 1e-6).GetNormal();
                Vector3d sum = before + after;
                if (sum.Length < 1e-6)
                    throw new ArgumentException("A handrail segment ends in a 180 degrees reversal; split or soften that joint.");
                tangent = new Vector2d(sum.X, sum.Y).GetNormal();
                factor = 1 / Math.Cos(before.GetAngleTo(after) / 2);
            }
            result.Add(new HandrailSample { Point = new Point2d(q.X, q.Y), Direction = tangent, Mitre = factor });
        }
        return result;
    }

    /// <summary>
    /// Places one profile entity at each sample, in a frame built from the plan point at the
    /// sample's station. Outward is horizontal and flips with model.Clockwise; rake lies in the
    /// vertical plane, normal to the rail, and equals Z when the rail is level. When pw is
    /// positive, a pw×ph section from RailOutput with the rx and rg shifts replaces the configured
    /// profile. The caller owns the returned entities.
    /// </summary>
    internal static List<Entity> BuildProfileEntities(Model model, XElement settings, Path path, List<HandrailSample> samples, double cl = 0, double pw = 0, double ph = 0, bool dark = false, string rail = "handrail")
    {
        List<Entity> result = [];
        try
        {
            foreach (HandrailSample s in samples)
            {
                Vector3d t;
                Point3d q = PlanPointAt(model, settings, path, s.Point.X, out t);
                t = new Vector3d(t.X, t.Y, 0).GetNormal();
                Vector3d outward = t.CrossProduct(Vector3d.ZAxis) * (model.Clockwise ? -1 : 1);
                Vector3d rake = Vector3d.ZAxis * s.Direction.X - t * s.Direction.Y;
                Point3d bottom = new(q.X, q.Y, model.BaseZ + s.Point.Y);
                bottom += outward * Workflow.ReadDouble(settings, "ry", 0)
                    + rake * cl * s.Mitre;
                if (pw > 0) bottom += outward * Workflow.ReadDouble(settings, "rx", 0)
                    + rake * Workflow.ReadDouble(settings, "rg", 0);
                result.Add(pw > 0
                    ? RailOutput.Section(bottom, outward, rake, pw, ph, dark, s.Mitre)
                    : RailProfiles.Section(settings, rail, bottom, outward, rake, s.Mitre));
            }
            return result;
        }
        catch
        {
            // Entities already created are disposed before rethrowing so a failed sample does not
            // leak them.
            foreach (Entity e in result) e.Dispose();
            throw;
        }
    }

    private static Solid3d BuildSolid(List<Entity> sections, int style)
    {
        // Each section's bounding-box centre serves as the path point passed to RailSolidBuilder.
        List<Point3d> centres = [.. sections.Select(static e => e.GeometricExtents.MinPoint + (e.GeometricExtents.MaxPoint - e.GeometricExtents.MinPoint) / 2)];
        return RailSolidBuilder.Build(sections, centres, style);
    }

    private static void SubtractSections(Solid3d leftover, List<Entity> sections, int style)
    {
        // The cutter solid and the input sections are disposed whatever the outcome; leftover is
        // modified in place.
        try { using Solid3d keep = BuildSolid(sections, style); leftover.BooleanOperation(BooleanOperationType.BoolSubtract, keep); }
        finally { foreach (Entity e in sections) e.Dispose(); }
    }

    private static void AddOnLayer(List<Entity> entities, List<string> layers, Entity item, string layer)
    { entities.Add(item); layers.Add(layer); }

    // Splits the samples into consecutive runs that end at the sample lying on each cut.
    private static IEnumerable<List<HandrailSample>> SplitAtCuts(List<HandrailSample> samples, double[] cuts)
    {
        // Neighbouring runs share the cut sample, so the pieces meet end to end. The search starts
        // after the previous cut and never picks the first or last sample, so cuts must lie
        // strictly inside and be in increasing order.
        int start = 0;
        foreach (double cut in cuts)
        {
            int best = -1;
            double bestDistance = 1e-6;
            for (int j = start + 1; j < samples.Count - 1; j++)
            {
                double distance = Math.Abs(samples[j].Point.X - cut);
                if (distance < bestDistance)
                {
                    best = j;
                    bestDistance = distance;
                }
            }
            if (best < 0) throw new ArgumentException("A handrail cut does not fall on a sampled station.");
            yield return samples.GetRange(start, best - start + 1);
            start = best;
        }
        yield return samples.GetRange(start, samples.Count - start);
    }

    public static void Emit(Model m, XElement set, List<Entity> items, List<string> layers)
    {
        // The license check runs before any entity is created.
        LicenseManager.RequireLicense();
        XElement h = set.Element("handrail");
        int profileGrid = (int)Workflow.ReadDouble(h, "profile-grid", 2);
        double depth = RailProfiles.Depth(h, "handrail");

        foreach (Path route in Paths(m, set))
        {
            Polyline top = Workflow.Poly(route.Vertices, Workflow.ReadDouble(set, "dx", 0), Workflow.ReadDouble(set, "dy", 0));
            AddOnLayer(items, layers, top, "handrail");
            foreach (double sign in new[] { -1.0, 1 })
            {
                // The two edges are offset by half the depth on either side, shifted by rg. With
                // depth 50 and rg 0 they lie at 25 below and 25 above.
                double normal = sign * depth / 2 + Workflow.ReadDouble(h, "rg", 0);
                DBObjectCollection border = new();
                border.Add(Workflow.Poly(Workflow.OffsetCurve(route.Vertices, Math.Abs(normal), normal >= 0), Workflow.ReadDouble(set, "dx", 0), Workflow.ReadDouble(set, "dy", 0)));
                foreach (DBObject result in border)
                    if (result is Entity edge) AddOnLayer(items, layers, edge, "handrail-tops");
                    else result.Dispose();
            }

            // The cut stations come from RailPieceCommands and split the swept output into
            // separate pieces.
            double[] cuts = RailPieceCommands.Active(route.Vertices, RailPieceCommands.Stations(set, "handrail"), [RailPieceCommands.Span(route.Vertices)]);
            RailPieceCommands.Guides(set, "handrail", route.Vertices, cuts, items, layers);
            // With both solid and chase off, only the plan outlines and guides are emitted for
            // this path.
            if (!Workflow.ReadBool(h, "solid", true) && !Workflow.ReadBool(h, "chase", true)) continue;
            foreach (List<HandrailSample> piece in SplitAtCuts(SampleHandrail(m, h, route, cuts), cuts))
            {
            List<Entity> sections = BuildProfileEntities(m, h, route, piece, 0, 0, 0, false);
            try
            {
                if (Workflow.ReadBool(h, "solid", true))
                {
                    Solid3d result = BuildSolid(sections, profileGrid);
                    try
                    {
                        XElement above = ProfileXmlEditor.ReplaceSelectedRoute(h, "handrail");
                        // A replacement profile, when one is selected, is swept along the same
                        // piece and subtracted from the solid.
                        if (above != null) SubtractSections(result, BuildProfileEntities(m, above, route, piece, 0, 0, 0, false), profileGrid);
                        XElement low = RailProfiles.Selected(h, "handrail");
                        if (above == null
                            && Workflow.ReadDouble(h, "wt", 0) > 0 && low != null
                            && (string)low.Attribute("mode") == "sloped-rectangle")
                        {
                            // For a hollow sloped rectangle the nominal size is twice the
                            // profile's radius. With radius 25 and wt 3 the inner cutter is 44 ×
                            // 44, and a wall of 25 or more is rejected.
                            double nominalTop = Workflow.ReadDouble(low, "radius", 0) * 2;
                            if (2 * Workflow.ReadDouble(h, "wt", 0) >= nominalTop)
                                throw new ArgumentException("The selected handrail wall thickness must be less than half the nominal handrail depth.");
                            SubtractSections(result, BuildProfileEntities(m, h, route, piece, 0,
                                nominalTop - 2 * Workflow.ReadDouble(h, "wt", 0),
                                nominalTop - 2 * Workflow.ReadDouble(h, "wt", 0), true), profileGrid);
                        }
                        if (Workflow.ReadBool(h, "r-on", false) || Workflow.ReadBool(h, "sl-on", false))
                        {
                            if (Workflow.ReadBool(h, "sl", true))
                            {
                                double gap = Workflow.ReadDouble(h, "sl-gap", 30), length = Workflow.ReadDouble(h, "sl-long", 8);
                                // Throws when sl-long reaches the depth, or when r-on is set and
                                // r-far exceeds sl-gap or r-ed plus r-depth exceeds sl-long, each
                                // with a 0.001 tolerance.
                                if (length >= depth || Workflow.ReadBool(h, "r-on", false) && (Workflow.ReadDouble(h, "r-far", 30) > gap + 0.001 ||
                                                            Workflow.ReadDouble(h, "r-ed", 0) + Workflow.ReadDouble(h, "r-depth", 8) > length + 0.001))
                                    throw new ArgumentException("The handrail serration gap or dovetail offsets are too large. Reduce them to below the substance thickness and inner geometry.");
                                SubtractSections(result, BuildProfileEntities(m, h, route, piece, -depth / 2 + length / 2 - 0.005, gap, length + 0.01, false), profileGrid);
                            }
                        }
                        AddOnLayer(items, layers, result, "handrail-plumes");
                    }
                    catch { result.Dispose(); throw; }
                }
                if (Workflow.ReadBool(h, "chase", true))
                {
                    foreach (Entity e in sections) AddOnLayer(items, layers, e, "handrail-tops");
                    // The sections now belong to items, so clearing the list keeps the finally
                    // block from disposing them.
                    sections.Clear();
                    XElement low = ProfileXmlEditor.ReplaceSelectedRoute(h, "handrail");
                    if (low != null)
                        foreach (Entity e in BuildProfileEntities(m, low, route, piece, 0, 0, 0, false))
                            AddOnLayer(items, layers, e, "handrail-tops");
                }
            }
            finally { foreach (Entity e in sections) e.Dispose(); }
            if (Workflow.ReadBool(h, "r-on", false))
            {
                double rebateDepth = Workflow.ReadDouble(h, "r-depth", 8);
                // The r-on strip is placed along the rake from the bottom face by r-ed plus half
                // its depth, and is emitted on its own layer.
                List<Entity> remainder = BuildProfileEntities(m, h, route, piece, -depth / 2 + Workflow.ReadDouble(h, "r-ed", 0) + rebateDepth / 2, Workflow.ReadDouble(h, "r-far", 30), rebateDepth, false);
                try
                {
                    if (Workflow.ReadBool(h, "solid", true)) AddOnLayer(items, layers, BuildSolid(remainder, profileGrid), "handrail-rebate-removed");
                    // When chase is on, the sections are handed to items and the list is cleared
                    // so the finally block does not dispose them.
                    if (Workflow.ReadBool(h, "chase", true)) { foreach (Entity e in remainder) AddOnLayer(items, layers, e, "handrail-rebate-removed"); remainder.Clear(); }
                }
                finally { foreach (Entity e in remainder) e.Dispose(); }
            }
            }
        }

        // A reference cross-section of the profile is drawn 200 past the plan length, in the XY
        // plane with a mitre of 1.
        Point3d sample = new(Workflow.ReadDouble(set, "dx", 0) + m.Plan.Length + 200, Workflow.ReadDouble(set, "dy", 0), 0);
        AddOnLayer(items, layers, RailProfiles.Section(h, "handrail", sample, Vector3d.XAxis, Vector3d.YAxis, 1), "handrail-sample");
        XElement lowSample = ProfileXmlEditor.ReplaceSelectedRoute(h, "handrail");
        if (lowSample != null)
            AddOnLayer(items, layers, RailProfiles.Section(lowSample, "handrail", sample, Vector3d.XAxis, Vector3d.YAxis, 1), "handrail-sample");
    }

    // Height of the handrail centreline and its slope at an along-rake station; null when the
    // station is off every path.
    public static double[] AtForStem(Model m, XElement set, double station)
    {
        // Paths are matched with a 0.001 tolerance, and a path that the vertical line at the
        // station does not cross is skipped.
        foreach (Path route in Paths(m, set))
            if (station >= route.Start - 0.001 && station <= route.End + 0.001)
                using (Polyline p = Workflow.Poly(route.Vertices, 0, 0))
                using (Line cut = new(new(station, -1e6, 0), new(station, 1e6, 0)))
                {
                    Point3dCollection pts = [];
                    p.IntersectWith(cut, Intersect.OnBothOperands, pts, IntPtr.Zero, IntPtr.Zero);
                    if (pts.Count == 0) continue;
                    // A drop return can give several crossings, so the lowest one is used; the
                    // slope is dY/dX of the centreline there.
                    Point3d q = pts.Cast<Point3d>().OrderBy(static v => v.Y).First();
                    Vector3d d = p.GetFirstDerivative(p.GetParameterAtPoint(q));
                    if (Math.Abs(d.X) < 1e-6) throw new ArgumentException("A handrail marker landed on a vertical plan tangent.");
                    return new[] { q.Y, d.Y / d.X };
                }
        return null;
    }

    /// <summary>
    /// Vertices hold station X, height Y and bulges in the developed plane; Start and End are the
    /// station interval the path covers.
    /// </summary>
    public sealed class Path
    {
        public List<RailVertex> Vertices;
        public double Start;
        public double End;
    }

    /// <summary>
    /// Point is the station and height; Direction is the unit tangent in that plane; Mitre is at
    /// least 1 and above 1 only at interior vertices.
    /// </summary>
    internal sealed class HandrailSample
    {
        public Point2d Point;
        public Vector2d Direction;
        public double Mitre = 1;
    }
}
