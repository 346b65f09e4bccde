/*
 * Computes baluster post heights, cap and stem sizes at a route position along a stair model, then
 * turns them into 2D elevation entities, 3D solids and a GDI preview. BuildDimensions reads fence,
 * style and set settings plus boundary edges and returns a BalusterDimensions. BuildBalusterSolids
 * and DrawDiagram both take that result, so it must be computed first. BalusterSection supplies
 * underside and stringer-top levels to BuildDimensions by probing a closed outline from a related
 * set. Frame, Solid and Inclined place extruded section regions along the plan path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using IxteRo;
using Stairs;
using UiText;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Region = Autodesk.AutoCAD.DatabaseServices.Region;

namespace SelleTra;

public static class BalusterFixings
{
    internal const string CentreLayer = "JSDLIVE-BALUSTER-CENTRELINE";
    internal const string StemLayer = "JSDLIVE-BALUSTER-STEMS";
    internal const string EndCapLayer = "JSDLIVE-BALUSTER-END-CAPS";
    internal const string TopCapLayer = "JSDLIVE-BALUSTER-TOP-CAPS";
    internal const string PostTag = "WELROZOLiveBalusterPost";

    /// <summary>
    /// Paints a preview: the strip from x 16 to 142 holds the stringer band, boundary line, post
    /// polygon, caps, seat line and stem, all scaled vertically; text sits right of x 155; optional
    /// ticks along the bottom mark stop positions. With null dimensions only the label is drawn.
    /// </summary>
    internal static void DrawDiagram(Graphics g, int width, int height, BalusterDimensions underside, string label, double[] stops, int selected, double route)
    {
        g.Clear(Color.FromArgb(244, 247, 250));
        using Font f = new(StringTable.GetString193(), 9);
        if (underside == null)
        {
            g.DrawString(label, f, Brushes.DimGray, new RectangleF(10, 12, width - 20, height - 24));
            return;
        }
        // The vertical range takes the lowest of Low, Upper and Underside, and the highest of the
        // stem top plus its slope over the stem radius, the post top plus half the pitch over the
        // width, and the stringer top.
        double min = Math.Min(Math.Min(underside.Low, underside.Upper), underside.Underside ?? underside.Low), max = Math.Max((underside.StemTop ?? underside.High) + Math.Abs(underside.StemSlope) * underside.StemRadius, underside.High + Math.Abs(underside.Pitch) * underside.Width / 2);
        max = Math.Max(max, underside.StringerTop ?? underside.High);
        // Maps a level to a pixel row with a top margin of 16 and height-54 usable rows; Max(1,
        // ...) avoids division by zero when the range collapses. Example: height 254, max 1000,
        // min 0, v 500 gives 16+500*200/1000 = 116.
        Func<double, float> y = v => (float)(16 + (max - v) * (height - 54) / Math.Max(1, max - min));
        if (underside.Underside.HasValue && underside.StringerTop.HasValue)
        {
            g.FillRectangle(Brushes.LightGray, 16, y(underside.StringerTop.Value), 126, Math.Max(1, y(underside.Underside.Value) - y(underside.StringerTop.Value)));
        }
        g.DrawLine(Pens.DarkOrange, 16, y(underside.Upper), 142, y(underside.Upper));
        // The top edge rises by half across each side, so the right corner (x 89) uses High+half
        // and the left uses High-half.
        double half = underside.Pitch * underside.Width / 2;
        g.FillPolygon(Brushes.SteelBlue, [new PointF(75, y(underside.Low)), new PointF(89, y(underside.Low)), new PointF(89, y(underside.High + half)), new PointF(75, y(underside.High - half))]);
        if (underside.TopCap > 0)
        {
            g.DrawLine(Pens.DimGray, 75, y(underside.High - underside.TopCap - half), 89, y(underside.High - underside.TopCap + half));
        }
        if (underside.StemSeat.HasValue)
        {
            g.DrawLine(Pens.Gray, 100, y(underside.StemSeat.Value), 142, y(underside.StemSeat.Value));
        }
        if (underside.BottomCap > 0)
        {
            g.FillRectangle(Brushes.DimGray, 75, y(underside.Low + underside.BottomCap), 14, Math.Max(2, y(underside.Low) - y(underside.Low + underside.BottomCap)));
        }
        if (underside.StemTop.HasValue)
        {
            g.DrawLine(Pens.Firebrick, 82, y(underside.High), 82, y(underside.StemTop.Value));
        }
        g.DrawString(label + StringTable.GetCachedString447() + (underside.StemTop.HasValue ? StringTable.GetString868() + (underside.StemTop.Value - underside.High).ToString(StringTable.GetString346()) + StringTable.GetString347() : StringTable.GetString867()) + StringTable.GetString869() + (underside.High - underside.Low).ToString(StringTable.GetString346()) + StringTable.GetString347() + (underside.StemSeat.HasValue && underside.StemTop.Value > underside.StemSeat.Value ? StringTable.GetString870() + (underside.StemTop.Value - underside.StemSeat.Value).ToString(StringTable.GetString346()) + StringTable.GetString347() : StringTable.GetString8()) + StringTable.GetCachedString447() + (underside.Underside.HasValue ? StringTable.GetString872() + (underside.Underside.Value - underside.Low).ToString(StringTable.GetString346()) + StringTable.GetString347() : StringTable.GetString871()) + StringTable.GetCachedString447() + (underside.BottomCap > 0 ? StringTable.GetString874() + underside.BottomCap.ToString(StringTable.GetString346()) + StringTable.GetString347() : StringTable.GetString873()) + StringTable.GetString875(), f, Brushes.DimGray, new RectangleF(155, 12, width - 165, height - 40));
        // Ticks need stops and a positive route, because each x is scaled by stops[i]/route across
        // width-32; the selected index is drawn in red.
        if (stops != null && route > .001)
        {
            int axis = height - 15;
            g.DrawLine(Pens.LightSlateGray, 16, axis, width - 16, axis);
            for (int i = 0; i < stops.Length; i++)
            {
                float x = (float)(16 + (width - 32) * stops[i] / route);
                g.DrawLine(i == selected ? Pens.Firebrick : Pens.SteelBlue, x, axis - 8, x, axis + 2);
            }
        }
    }

    /// <summary>
    /// Builds a transform whose local X is the horizontal plan tangent at route, Y points left of
    /// it, Z is up, and origin sits at height z. The point is shifted sideways by a value read from
    /// bal (default 0), with the side flipped for anticlockwise models.
    /// </summary>
    private static Matrix3d Frame(Model model, XElement bal, double route, double z)
    {
        Point3d p = model.Plan.At(route);
        Vector3d t = model.Plan.Tangent(route);
        // Dropping the tangent's Z keeps local X horizontal even where the plan curve rises.
        t = new Vector3d(t.X, t.Y, 0).GetNormal();
        Vector3d l = Vector3d.ZAxis.CrossProduct(t);
        if (!model.Clockwise) l = -l;
        p += l * Workflow.ReadDouble(bal, StringTable.GetString876(), 0);
        return Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, new(p.X, p.Y, z), t, Vector3d.ZAxis.CrossProduct(t), Vector3d.ZAxis);
    }

    /// <summary>
    /// Extrudes the region h along local Z, then applies m; heights of 0.001 or less are rejected,
    /// and a failed extrusion disposes the solid before rethrowing.
    /// </summary>
    private static Solid3d Solid(Region r, double h, Matrix3d m)
    {
        if (h <= .001) throw new ArgumentException(StringTable.GetString877());
        Solid3d s = new();
        try { s.CreateExtrudedSolid(r, new(0, 0, h), new()); s.TransformBy(m); return s; }
        catch { s.Dispose(); throw; }
    }

    /// <summary>
    /// Keeps the two lists parallel: layers[i] is the layer for entities[i].
    /// </summary>
    private static void Add(List<Entity> entities, List<string> layers, Entity entity, string layer)
    {
        entities.Add(entity); layers.Add(layer);
    }

    /// <summary>
    /// Returns a correction for an angle value read from bal: zero when the value is near zero; for
    /// an arc it uses the radius; for a polyline it derives the radius from the first segment as
    /// chord*(1+b²)/(4b), e.g. chord 100 and bulge 1 give 50; other curves and straight segments
    /// return -angle.
    /// </summary>
    internal static double CurveAllowance(Curve rail, XElement bal)
    {
        double angle = Workflow.ReadDouble(bal, StringTable.GetString138(), 0);
        if (Math.Abs(angle) < .001) return 0;
        if (rail is Arc arc) return Slope(angle, arc.Radius);
        if (rail is not Polyline pl || pl.NumberOfVertices < 2) return -angle;
        double bulge = Math.Abs(pl.GetBulgeAt(0));
        if (bulge < 1E-10) return -angle;
        double chord = pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(1));
        return Slope(angle, chord * (1 + bulge * bulge) / (4 * bulge));
    }

    /// <summary>
    /// Returns -r*asin(a/r); example a 10, r 50 gives -10.07. Radii that are invalid or not larger
    /// than |angle| fall back to -angle, keeping asin inside its domain.
    /// </summary>
    private static double Slope(double angle, double radius)
    {
        if (double.IsNaN(radius) || double.IsInfinity(radius) || radius <= Math.Abs(angle)) return -angle;
        return -radius * Math.Asin(angle / radius);
    }

    /// <summary>
    /// Walks development segments in order, skipping those with no positive X span; landings count
    /// as slope 0. Returns the slope of the first segment ending past route, else the last slope
    /// seen, or 0 with no segments.
    /// </summary>
    private static double RailSlope(Model model, double route)
    {
        double slope = 0;
        foreach (var section in model.Development.Sections)
        {
            for (int i = 0; i + 1 < section.Points.Count; i++)
            {
                var a = section.Points[i];
                var b = section.Points[i + 1];
                if (b.X - a.X <= .001) continue;
                slope = section.Landing ? 0 : (b.Y - a.Y) / (b.X - a.X);
                // The small tolerance makes a route exactly at a segment end take the next
                // segment's slope.
                if (route < b.X - .00001) return slope;
            }
        }
        return slope;
    }

    /// <summary>
    /// Levels in the result are relative to the model's BaseZ. Any inconsistent configuration
    /// throws ArgumentException naming the route where useful.
    /// </summary>
    internal static BalusterDimensions BuildDimensions(Database db, Model bi, XElement fence, XElement style, XElement set, double route, double? datum, BalusterSection stemPlane)
    {
        XElement above = fence.Element(StringTable.GetString878());
        bool bound = Workflow.ReadBool(above, StringTable.GetString879(), true);
        double station = Workflow.ReadDouble(fence, StringTable.GetString65(), 0) + route;
        // off converts boundary readings into model levels here; BuildBalusterSolids adds it back
        // for 2D elevation coordinates.
        double off = Workflow.ReadDouble(fence, StringTable.GetString66(), 0) - bi.BaseZ;
        using SectionInfills.InfillBoundary top = Workflow.ReadBool(above, StringTable.GetString879(), true) ? SectionInfills.Edge(db, fence, StringTable.GetString880(), true) : SectionInfills.CutBoundary(db, bi, fence, style, true);
        using SectionInfills.InfillBoundary under = Workflow.ReadBool(above, StringTable.GetString881(), true) ? SectionInfills.Edge(db, fence, StringTable.GetString882(), false) : SectionInfills.CutBoundary(db, bi, fence, style, false);
        // Each boundary comes either from a drawn edge or from a cut through the model, chosen by
        // a flag; both are disposed when the method returns.
        BalusterDimensions f = new();
        f.Upper = SectionInfills.At(top, station) - off;
        // High sits above the boundary by a style allowance (default 10) only when bound is set.
        f.High = f.Upper + (bound ? Workflow.ReadDouble(style, StringTable.GetString883(), 10) : 0);
        // When the stem plane outline covers this route, its lowest and highest levels become
        // Underside and StringerTop.
        var planeFix = stemPlane == null ? null : stemPlane.StemSpan(bi, route);
        if (planeFix != null) { f.Underside = planeFix[0]; f.StringerTop = planeFix[1]; }
        // A datum or a style flag forces Low to be measured down from Underside, so Underside must
        // exist. Example: Underside 500, no datum, style default 200 gives Low 300.
        bool bounded = datum != null || Workflow.ReadBool(style, StringTable.GetString884(), false);
        if (bounded && f.Underside == null) throw new ArgumentException(StringTable.GetString885() + route.ToString(StringTable.GetString346()) + StringTable.GetString886());
        f.Low = (bounded ? f.Underside.Value : SectionInfills.At(under, station) - off) - (datum ?? Workflow.ReadDouble(style, StringTable.GetString887(), 200));
        f.Pitch = Workflow.ReadBool(style, StringTable.GetString888(), false) ? RailSlope(bi, route) : 0;
        using (Curve shape = SectionInfills.Shape(set)) { Extents3d e = shape.GeometricExtents; f.Width = e.MaxPoint.X - e.MinPoint.X; }
        // Cap thickness is scaled by sqrt(1+pitch²) to stay square to the sloped top; pitch 0.75
        // turns 3 into 3.75.
        f.TopCap = Workflow.ReadBool(style, StringTable.GetString889(), true) ? Workflow.ReadDouble(style, StringTable.GetString890(), 3) * Math.Sqrt(1 + f.Pitch * f.Pitch) : 0;
        int fam = (int)Workflow.ReadDouble(set, StringTable.GetString891(), 0);
        // A bottom cap exists only for a family value of 3 or more with its style flag on.
        f.BottomCap = fam >= 3 && Workflow.ReadBool(style, StringTable.GetString892(), true) ? Workflow.ReadDouble(style, StringTable.GetString893(), 3) : 0;
        // Inclined stems need bound plus two style flags; they later move High so it derives from
        // the stem top.
        bool inclined = bound && Workflow.ReadBool(style, StringTable.GetString894(), true) && Workflow.ReadBool(style, StringTable.GetString895(), false);
        if (Workflow.ReadBool(style, StringTable.GetString894(), true) && Workflow.ReadBool(above, StringTable.GetString879(), true))
        {
            if (!Workflow.ReadBool(above, StringTable.GetString896(), true)) throw new ArgumentException(StringTable.GetString897());
            // Offset from the rail centre: minus half the rail depth plus one of two adjustments,
            // picked by a flag.
            double half = -RailProfiles.Depth(above, StringTable.GetString896()) / 2 + (Workflow.ReadBool(above, StringTable.GetString898(), false) ? Workflow.ReadDouble(above, StringTable.GetString900(), 0) : Workflow.ReadDouble(above, StringTable.GetString899(), 0));
            double slope, seat;
            // Seat level and slope come from the handrail design when one is needed, otherwise
            // from the rail centre profile by a central difference over ±0.01.
            if (HandrailDesign.Needs(fence))
            {
                var h = HandrailDesign.AtForStem(bi, fence, route);
                if (h == null) throw new ArgumentException(StringTable.GetString901() + route.ToString(StringTable.GetString346()) + StringTable.GetCachedString674());
                seat = h[0];
                slope = h[1];
            }
            else
            {
                using Development profile = Workflow.Profile(RailProfiles.Centre(db, bi, fence, StringTable.GetString896(), false));
                double p = .01, s = route - profile.Route.Start.X;
                seat = profile.At(s).Y;
                slope = (profile.At(s + p).Y - profile.At(s - p).Y) / (2 * p);
            }
            // A depth measured square to a sloped rail spans more vertically; slope 0.75 turns
            // half -20 into -25.
            f.StemSeat = seat + bi.BaseZ + half * Math.Sqrt(1 + slope * slope);
            // Without that flag, a drawn edge may override seat and slope if station lies within
            // its range; the slope uses a difference over ±0.01 clamped to the edge. An
            // ArgumentException from the lookup keeps the earlier values.
            if (!Workflow.ReadBool(above, StringTable.GetString898(), false))
            {
                try
                {
                    using var edge = SectionInfills.Edge(db, fence, StringTable.GetString902(), false);
                    if (station >= edge.Route.Start.X - .0001 && station <= edge.Route.End.X + .0001)
                    {
                        double at = Math.Max(edge.Route.Start.X, Math.Min(edge.Route.End.X, station));
                        f.StemSeat = SectionInfills.At(edge, at) - off;
                        double h = Math.Max(edge.Route.Start.X, at - .01), e = Math.Min(edge.Route.End.X, at + .01);
                        if (e - h > .001) slope = (SectionInfills.At(edge, e) - SectionInfills.At(edge, h)) / (e - h);
                    }
                }
                catch (ArgumentException) { }
            }
            double rise = Workflow.ReadDouble(style, StringTable.GetString903(), 0);
            f.StemTop = f.StemSeat.Value + rise;
            // Stem radius is 6 when the style value is 0, otherwise 8.
            f.StemRadius = Workflow.ReadDouble(style, StringTable.GetString904(), 1) == 0 ? 6 : 8;
            f.StemSlope = inclined || Workflow.ReadBool(style, StringTable.GetString888(), false) ? slope : 0;
            // Inclined mode sets High to StemTop minus a style distance (default 75); that
            // distance must exceed the rise, and High may not fall more than 0.01 below Upper.
            if (inclined) { double at = Workflow.ReadDouble(style, StringTable.GetString905(), 75); if (at <= rise + .001) throw new ArgumentException(StringTable.GetString906()); f.High = f.StemTop.Value - at; if (f.High < f.Upper - .01) throw new ArgumentException(StringTable.GetString907() + route.ToString(StringTable.GetString346()) + StringTable.GetString908()); }
            // The stem must be longer than the vertical gap its two end slopes open across the
            // radius, or its sloped ends would cross.
            if (f.StemTop.Value - f.High <= Math.Abs(f.StemSlope - f.Pitch) * f.StemRadius + .001) throw new ArgumentException(StringTable.GetString909());
        }
        // Since && binds tighter than ||, this fails if a bound, non-inclined top cap exceeds the
        // allowance, or if the body between caps is no taller than half the pitch over the width.
        // Example: 1000, 300, caps 3 and 3, pitch 0.75, width 40 gives 694 > 15.
        if (bound && !inclined && f.TopCap > Workflow.ReadDouble(style, StringTable.GetString883(), 10) || f.High - f.TopCap - f.Low - f.BottomCap <= Math.Abs(f.Pitch) * f.Width / 2 + .001) throw new ArgumentException(StringTable.GetString910());
        return f;
    }

    /// <summary>
    /// Closed four-vertex outline centred on x with width w; the bottom edge passes through a with
    /// slope sx, the top through b with slope sb. Example: x 0, w 40, b 100, sb 0.5 puts the top
    /// corners at 90 and 110.
    /// </summary>
    private static Polyline TiltedRect(double x, double w, double a, double b, double sx = 0, double sb = 0)
    {
        Polyline p = new(4);
        double half = w / 2;
        Point2d[] q = [new(x - half, a - sx * half), new(x + half, a + sx * half), new(x + half, b + sb * half), new(x - half, b - sb * half)];
        foreach (Point2d v in q) p.AddVertexAt(p.NumberOfVertices, v, 0, 0, 0);
        p.Closed = true;
        return p;
    }

    private static Line InclinedLine(double x, double w, double v, double s)
    {
        double half = w / 2;
        return new(new(x - half, v - s * half, 0), new(x + half, v + s * half, 0));
    }

    /// <summary>
    /// Gives a sloped end face only where sx or sb is non-zero, else defers to Solid. The extrusion
    /// is first made taller by |slope|*span+1 at each sloped end, so the slicing planes through
    /// local heights 0 and h lie inside it.
    /// </summary>
    private static Solid3d Inclined(Region r, double h, Matrix3d target, double sx, double sb)
    {
        if (Math.Abs(sx) < .000000001 && Math.Abs(sb) < .000000001) return Solid(r, h, target);
        Extents3d e = r.GeometricExtents;
        // span is the region's farthest X from the local origin, so the margin covers every point
        // of the section.
        double span = Math.Max(Math.Abs(e.MinPoint.X), Math.Abs(e.MaxPoint.X));
        double below = Math.Abs(sx) > .000000001 ? -Math.Abs(sx) * span - 1 : 0, above = h + (Math.Abs(sb) > .000000001 ? Math.Abs(sb) * span + 1 : 0);
        Solid3d s = Solid(r, above - below, Matrix3d.Displacement(new(0, 0, below)));
        try
        {
            if (Math.Abs(sb) > .000000001) { using Plane cut = new(new(0, 0, h), new Vector3d(sb, 0, -1).GetNormal()); s.Slice(cut); }
            if (Math.Abs(sx) > .000000001) { using Plane cut = new(Point3d.Origin, new Vector3d(-sx, 0, 1).GetNormal()); s.Slice(cut); }
            s.TransformBy(target);
            return s;
        }
        catch { s.Dispose(); throw; }
    }

    /// <summary>
    /// Appends the post outline, centreline, body solid, cap lines and solids, and stem outline and
    /// solid, each with its layer. 2D items use station as X and level+off as Y; solids are placed
    /// by Frame. Existing drawing solids overlapping the post are also cut.
    /// </summary>
    internal static void BuildBalusterSolids(Database db, Model bi, XElement fence, XElement style, XElement set, double route, BalusterDimensions f, List<Entity> bodies, List<string> layers)
    {
        XElement above = fence.Element(StringTable.GetString878());
        double station = Workflow.ReadDouble(fence, StringTable.GetString65(), 0) + route;
        double off = Workflow.ReadDouble(fence, StringTable.GetString66(), 0) - bi.BaseZ;
        double high = f.High, low = f.Low, cap = f.TopCap;
        using Curve shape = SectionInfills.Shape(set);
        Extents3d e = shape.GeometricExtents;
        double width = e.MaxPoint.X - e.MinPoint.X;
        Add(bodies, layers, TiltedRect(station, width, low + off, high + off, 0, f.Pitch), StringTable.GetString911());
        Add(bodies, layers, new Line(new(station, low + off, 0), new(station, (f.StemTop ?? high) + off, 0)), StringTable.GetString912());
        // The body starts above the bottom cap, excludes both caps from its height and has a top
        // sloped by the pitch.
        using (Region r = SectionInfills.SectionRegion(set)) Add(bodies, layers, Inclined(r, high - low - cap - f.BottomCap, Frame(bi, above, route, low + f.BottomCap), 0, f.Pitch), StringTable.GetString913());
        if (cap > 0)
        {
            Add(bodies, layers, InclinedLine(station, width, high - cap + off, f.Pitch), StringTable.GetString914());
            using Region r = SectionInfills.RegionOf(shape);
            // Both faces of the top cap slope by the pitch, so its thickness is even along the
            // width.
            Add(bodies, layers, Inclined(r, cap, Frame(bi, above, route, high - cap), f.Pitch, f.Pitch), StringTable.GetString915());
        }
        if (f.BottomCap > 0)
        {
            Add(bodies, layers, new Line(new(station - width / 2, low + off + f.BottomCap, 0), new(station + width / 2, low + off + f.BottomCap, 0)), StringTable.GetString916());
            using Region r = SectionInfills.RegionOf(shape);
            Add(bodies, layers, Solid(r, f.BottomCap, Frame(bi, above, route, low)), StringTable.GetString915());
        }
        // The full-height post is only a cutter here; it is disposed with the region and the
        // transaction.
        using (Region r = SectionInfills.RegionOf(shape))
        using (Solid3d post = Inclined(r, high - low, Frame(bi, above, route, low), 0, f.Pitch))
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (XElement layer in fence.Element(StringTable.GetString61()).Elements(StringTable.GetString62()))
            {
                ObjectId id;
                // Records that no longer resolve are skipped.
                try { id = LiveRecords.Resolve(db, layer.Value); }
                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                // Only solids on one layer whose bounding boxes overlap the post's box on all
                // three axes are cut.
                if (!id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Solid3d other && other.Layer == StringTable.GetString917() && other.GeometricExtents.MaxPoint.X >= post.GeometricExtents.MinPoint.X && other.GeometricExtents.MinPoint.X <= post.GeometricExtents.MaxPoint.X && other.GeometricExtents.MaxPoint.Y >= post.GeometricExtents.MinPoint.Y && other.GeometricExtents.MinPoint.Y <= post.GeometricExtents.MaxPoint.Y && other.GeometricExtents.MaxPoint.Z >= post.GeometricExtents.MinPoint.Z && other.GeometricExtents.MinPoint.Z <= post.GeometricExtents.MaxPoint.Z)
                {
                    other.UpgradeOpen();
                    // A fresh clone for each target keeps post intact for the next overlap test.
                    using var cut = (Solid3d)post.Clone();
                    other.BooleanOperation(BooleanOperationType.BoolSubtract, cut);
                }
            }
            // Committing keeps the subtractions in the drawing.
            tr.Commit();
        }
        // StemSeat is always set alongside StemTop, so the seat line is drawn only when the seat
        // lies below the top.
        if (f.StemTop.HasValue)
        {
            double rod = f.StemRadius;
            Add(bodies, layers, TiltedRect(station, 2 * rod, high + off, f.StemTop.Value + off, f.Pitch, f.StemSlope), StringTable.GetString918());
            if (f.StemTop.Value > f.StemSeat.Value + .001)
                Add(bodies, layers, InclinedLine(station, 2 * rod, f.StemSeat.Value + off, f.StemSlope), StringTable.GetString918());
            using Circle section = new(Point3d.Origin, Vector3d.ZAxis, rod);
            using Region circle = SectionInfills.RegionOf(section);
            Add(bodies, layers, Inclined(circle, f.StemTop.Value - high, Frame(bi, above, route, high), f.Pitch, f.StemSlope), StringTable.GetString919());
        }
    }

    /// <summary>
    /// Holds the located model, the source set and a cloned closed outline; the owner must dispose
    /// it, which releases both the outline and the model.
    /// </summary>
    internal sealed class BalusterSection : IDisposable
    {
        private readonly Model model;
        private readonly XElement set;
        private readonly Polyline outline;

        private BalusterSection(Model model, XElement set, Polyline outline)
        {
            this.model = model;
            this.set = set;
            this.outline = outline;
        }

        /// <summary>
        /// Candidate sets need a specific child element; manual sets match by id, others by plan
        /// id, an end role from bal.Role and an equal numeric attribute. A link attribute picks one
        /// candidate, otherwise exactly one must exist. Returns the first closed polyline on either
        /// of two layers whose data id matches, cloned so it outlives the read-only transaction.
        /// </summary>
        public static BalusterSection FindFor(Database db, Model bal, XElement set)
        {
            XElement live = set.Element(StringTable.GetString878());
            string link = (string)live.Attribute(StringTable.GetString1582());
            string role = StringTable.GetString967() + (bal.Role.EndsWith(StringTable.GetString954()) ? StringTable.GetString954() : StringTable.GetString953());
            List<XElement> candidates = Workflow.Sets(db).Where(d => d.Element(StringTable.GetString943()) != null && (ManualDevelopment.Is(set)
                ? (string)d.Attribute(StringTable.GetString33()) == (string)set.Attribute(StringTable.GetString33())
                : (string)d.Attribute(StringTable.GetString966()) == bal.PlanId && (string)d.Attribute(StringTable.GetCachedString550()) == role && Workflow.ReadDouble(d, StringTable.GetString51(), 1) == Workflow.ReadDouble(set, StringTable.GetString51(), 1))).ToList();
            XElement source = link == null ? (candidates.Count == 1 ? candidates[0] : null) : candidates.FirstOrDefault(d => (string)d.Attribute(StringTable.GetString33()) == link);
            if (source == null || source.Element(StringTable.GetString61()) == null) return null;
            using Transaction tr = db.TransactionManager.StartTransaction();
            foreach (XElement record in source.Element(StringTable.GetString61()).Elements())
            {
                ObjectId id;
                try { id = LiveRecords.Resolve(db, record.Value); }
                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                if (id.IsNull || id.IsErased) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not Polyline pl || !pl.Closed) continue;
                if (pl.Layer != StringTable.GetString970() && pl.Layer != StringTable.GetString1400()) continue;
                XElement data = Workflow.Data(tr, pl);
                if (data != null && (string)data.Attribute(StringTable.GetString33()) == (string)source.Attribute(StringTable.GetString33()))
                    return new BalusterSection(Workflow.ReadModel(db, source), source, (Polyline)pl.Clone());
            }
            return null;
        }

        /// <summary>
        /// Maps the route into this model's offset along the outline and returns null if it is more
        /// than 0.01 outside the extents. The offset is clamped 0.00001 inside, then a vertical
        /// probe extended 100 past both sides must hit at least twice; the lowest and highest hit
        /// levels are returned.
        /// </summary>
        public double[] StemSpan(Model bal, double route)
        {
            double x = MirrorHelpers.ForwardOffset(set, Workflow.MapStation(bal, model, route));
            Extents3d e = outline.GeometricExtents;
            if (x < e.MinPoint.X - .01 || x > e.MaxPoint.X + .01) return null;
            x = Math.Max(e.MinPoint.X + .00001, Math.Min(e.MaxPoint.X - .00001, x));
            using Line probe = new(new Point3d(x, e.MinPoint.Y - 100, 0), new Point3d(x, e.MaxPoint.Y + 100, 0));
            Point3dCollection hits = new();
            outline.IntersectWith(probe, Intersect.OnBothOperands, hits, IntPtr.Zero, IntPtr.Zero);
            if (hits.Count < 2) return null;
            double[] levels = hits.Cast<Point3d>().Select(Level).ToArray();
            return [levels.Min(), levels.Max()];
        }

        public void Dispose()
        {
            outline.Dispose();
            model.Dispose();
        }

        /// <summary>
        /// Converts an outline Y into a level by removing the set's offset and adding BaseZ,
        /// matching the off handling in BuildDimensions.
        /// </summary>
        private double Level(Point3d p) => p.Y - Workflow.ReadDouble(set, StringTable.GetString66(), 0) + model.BaseZ;
    }

    /// <summary>
    /// Levels are relative to the model's BaseZ; High and Low bound the post at its centre, and
    /// Pitch and StemSlope are rise per run. Nullable members stay null when no stem plane or stem
    /// applies.
    /// </summary>
    internal sealed class BalusterDimensions
    {
        public double Upper;
        public double High;
        public double Low;
        public double TopCap;
        public double BottomCap;
        public double Pitch;
        public double Width;
        public double StemSlope;
        public double StemRadius;
        public double? Underside;
        public double? StringerTop;
        public double? StemTop;
        public double? StemSeat;
    }
}
