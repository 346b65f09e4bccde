/*
 * Builds folded steel solids with AutoCAD solid modelling, plus settings helpers for fold radius,
 * arc length and which indices carry steel. ValidateSteelSettings rejects bad fold settings up
 * front. AddSteelFlightPart is the per-step entry point: it derives a depth d from the settings'
 * levels, builds an outline through BuildSteelOutline and hands both to AddSteelRiserProfile.
 * AddSteelRiserProfile unites the extruded outline with a rounded prism from PrismSolid.
 * AddSteelFoldPart, AddSlopedSteelPart and AddSteelRiserProfile each append one solid to result
 * with one string to comments, keeping the lists parallel, and each disposes its solid before
 * rethrowing on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace App.FieldReset
{
static class StairSteelBuilder
{
    /// <summary>
    /// Multiplies s.Steel inside FoldArcLength.
    /// </summary>
    internal const double StandardK = .42;

    internal static double EffectiveFoldRadius(TelsaNia.Settings s)
    {
        // A custom radius is used only when CustomFolding is set; otherwise the radius equals the
        // steel thickness.
        return s.CustomFolding ? s.CustomFoldRadius : s.Steel;
    }

    internal static double FoldArcLength(TelsaNia.Settings s)
    {
        // Quarter turn times (radius + 0.42·Steel). Example: Steel=3 with no custom radius gives
        // π/2 · (3 + 1.26) ≈ 6.69.
        return Math.PI / 2 * (EffectiveFoldRadius(s) + StandardK * s.Steel);
    }

    internal static bool HasSteelRisers(TelsaNia.Settings s)
    {
        // Only fold modes 1 and 2 produce steel risers, and both include flags must be set.
        return s.IncludeSteel && s.IncludeSteelRisers && s.FoldMode > 0 && s.FoldMode <= 2;
    }

    internal static bool IsSteelRiserAt(TelsaNia.Settings s, int i)
    {
        // Mode 1 maps index i straight to c; every other mode shifts c down by one.
        int c = s.FoldMode == 1 ? i : i - 1;
        // Example with Count=10 and no FFL tread: in mode 2, i=0 gives c=−1 and is rejected even
        // when FirstRiser is set. In mode 1, i=10 gives c=10, which passes only when
        // IncludeFFLTread raises the bound to 11.
        return HasSteelRisers(s) && i >= 0 && i <= s.Count && (i != 0 || s.FirstRiser) && (i != s.Count || s.LastRiser) &&
            c >= 0 && c < s.Count + (s.IncludeFFLTread ? 1 : 0);
    }

    internal static void ValidateSteelSettings(TelsaNia.Settings s)
    {
        // Modes outside 0..4 always throw.
        if (s.FoldMode < 0 || s.FoldMode > 4)
            throw new ArgumentException(UiText.StringTable.GetString3422());
        // Modes 0, 3 and 4, and any mode without steel, need no further checks.
        if (s.FoldMode == 0 || !s.IncludeSteel || s.FoldMode >= 3) return;
        if (!s.IncludeSteelRisers)
            throw new ArgumentException(UiText.StringTable.GetString3423());
        // Modes 1 and 2 also need a positive steel thickness and a finite, positive effective
        // radius. NaN fails the <= test, so it is caught explicitly.
        if (s.Steel <= 0 || EffectiveFoldRadius(s) <= 0 || double.IsInfinity(EffectiveFoldRadius(s)) || double.IsNaN(EffectiveFoldRadius(s)))
            throw new ArgumentException(UiText.StringTable.GetString3424());
    }

    static Solid3d ExtrudeClosedPolyline(Polyline poly, Vector3d path)
    {
        using (DBObjectCollection curves = new DBObjectCollection())
        {
            curves.Add(poly);
            // The polyline must form exactly one closed region; anything else throws.
            DBObjectCollection regions = Region.CreateFromCurves(curves);
            try
            {
                if (regions.Count != 1)
                    throw new ArgumentException(UiText.StringTable.GetString3425());
                Solid3d solid = new Solid3d();
                try
                {
                    // On a failed extrusion the half-built solid is disposed before rethrowing.
                    // The regions are always disposed in the finally block, because the returned
                    // solid is independent of them.
                    solid.CreateExtrudedSolid((Region)regions[0], path, new SweepOptions());
                    return solid;
                }
                catch
                {
                    solid.Dispose();
                    throw;
                }
            }
            finally
            {
                foreach (DBObject obj in regions)
                    obj.Dispose();
            }
        }
    }

    // A six-sided profile with two rounded corners, placed by align and extruded along path.
    static Solid3d PrismSolid(double depthX, double step, double length, Matrix3d align, Vector3d path)
    {
        using (Polyline poly = new Polyline())
        {
            // A bulge of tan(π/8) makes a quarter-circle arc. The negative value on the first
            // vertex turns it clockwise, and the positive value on vertex 4 turns it
            // counter-clockwise.
            double slope = Math.Tan(Math.PI / 8);
            poly.AddVertexAt(0, new Point2d(depthX, 0), -slope, 0, 0);
            poly.AddVertexAt(1, new Point2d(0, depthX), 0, 0, 0);
            poly.AddVertexAt(2, new Point2d(0, length), 0, 0, 0);
            poly.AddVertexAt(3, new Point2d(step, length), 0, 0, 0);
            poly.AddVertexAt(4, new Point2d(step, depthX), slope, 0, 0);
            poly.AddVertexAt(5, new Point2d(depthX, step), 0, 0, 0);
            poly.Closed = true;
            // Vertices are laid out in local XY, moved into place by align, then extruded along
            // path.
            poly.TransformBy(align);
            return ExtrudeClosedPolyline(poly, path);
        }
    }

    internal static void AddSteelFoldPart(Polyline outline, Polyline riserPlane, Point3d start, Point3d end, Vector3d normal, bool lowHigh, double d, double chord, double panel, double clearance, bool faceDown, List<Entity> result, List<string> comments)
    {
        // across is the unit direction from start to end; vertical points down when lowHigh is
        // set.
        Vector3d across = (end - start).GetNormal();
        Vector3d vertical = lowHigh ? -Vector3d.ZAxis : Vector3d.ZAxis;
        Extents3d e = outline.GeometricExtents;
        // reach exceeds the outline's diagonal, so the stock overshoots both ends and is later
        // trimmed to the outline footprint.
        double reach = (e.MaxPoint - e.MinPoint).Length + d + 1;
        Point3d a0 = new Point3d(start.X, start.Y, clearance) - across * reach;
        // Local X maps to normal, Y to vertical and Z to their cross product, starting at a0 on
        // the clearance level.
        Matrix3d align = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, a0, normal, vertical, normal.CrossProduct(vertical));
        using (Solid3d stock = PrismSolid(d, chord, panel, align, across * ((end - start).Length + 2 * reach)))
        {
            using (Polyline raised = (Polyline)outline.Clone())
            {
                // The trimming prism reaches one unit past the panel band at each end. Example:
                // clearance 100 and panel 5 give z 99..106, or z 94..101 when lowHigh is set.
                raised.Elevation = clearance - (lowHigh ? panel : 0) - 1;
                using (Solid3d drop = ExtrudeClosedPolyline(raised, Vector3d.ZAxis * (panel + 2)))
                    stock.BooleanOperation(BooleanOperationType.BoolIntersect, drop);
            }
            // The body starts from the riser plane extruded down by chord, then absorbs the
            // trimmed stock.
            Solid3d body = ExtrudeClosedPolyline(riserPlane, -Vector3d.ZAxis * chord);
            try
            {
                body.BooleanOperation(BooleanOperationType.BoolUnite, stock);
                // A near-empty union means the parts did not meet, so it is treated as an error.
                if (body.MassProperties.Volume <= 1e-3)
                    throw new ArgumentException(UiText.StringTable.GetString3426());
                global::Licensing.StairBuilder2.AddOffsetSegment(body, outline, start, end, normal, lowHigh, d, chord, panel);
                global::Licensing.BoltHoleTool.SetSurface(body, outline.Elevation, chord);
                result.Add(body);
                comments.Add(faceDown ? UiText.StringTable.GetString1552() : UiText.StringTable.GetString1551());
            }
            catch
            {
                // On any failure the body is disposed before rethrowing; the stock is disposed by
                // its using block either way.
                body.Dispose();
                throw;
            }
        }
    }

    // A closed rectangle spanning [minH,maxH] along across, from the p0-p1 edge.
    static Polyline Rect(Point3d p0, Point3d p1, Vector3d across, double minH, double maxH)
    {
        Polyline poly = new Polyline(4);
        // Corner Z values are dropped into 2D vertices and restored through Elevation, so the
        // rectangle lies at p0's Z. The caller owns the returned polyline.
        Point3d[] pts = { p0 + across * minH, p1 + across * minH, p1 + across * maxH, p0 + across * maxH };
        for (int i = 0; i < 4; i++)
            poly.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
        poly.Elevation = p0.Z;
        poly.Closed = true;
        return poly;
    }

    internal static void AddSlopedSteelPart(Polyline outline, Point3d start, Point3d end, Vector3d normal, bool stepDown, double d, double chord, double panel, double clearance, List<Entity> result, List<string> comments)
    {
        // Requires clearance to exceed d by more than 0.01.
        if (clearance <= d + 0.01) throw new ArgumentException(UiText.StringTable.GetString3429());
        // Example with d=10, panel=3 and chord=40: stepDown gives 13, otherwise 10−3−40 = −33.
        double cut = stepDown ? panel + d : d - panel - chord;
        Solid3d stock;
        // The band from 0 to max(1, cut + 0.1) along normal must lie inside the outline. If
        // intersecting with it shrinks the band's area by more than 0.1, the method throws. A
        // negative cut falls back to a band 1 unit wide.
        using (Polyline outer = Rect(start, end, normal, 0, Math.Max(1, cut + 0.1)))
        using (Region rin = SelleTra.RailSolidBuilder.RegionOf(outer))
        using (Region ro = SelleTra.RailSolidBuilder.RegionOf(outline))
        {
            double full = rin.Area;
            rin.BooleanOperation(BooleanOperationType.BoolIntersect, ro);
            if (rin.IsNull || Math.Abs(rin.Area - full) > .1)
                throw new ArgumentException(UiText.StringTable.GetString3430());
        }
        // The stringer is the outline extruded down by chord, cut by CutSteelStringer.
        stock = ExtrudeClosedPolyline(outline, -Vector3d.ZAxis * chord);
        try
        {
            CutSteelStringer(stock, outline, start, end, normal, stepDown, d, chord, panel, clearance);
            global::Licensing.BoltHoleTool.SetSurface(stock, outline.Elevation, chord);
            result.Add(stock);
            comments.Add(UiText.StringTable.GetString1552());
        }
        catch
        {
            stock.Dispose();
            throw;
        }
    }

    internal static void CutSteelStringer(Solid3d solid, Polyline outline, Point3d start, Point3d end, Vector3d normal, bool stepDown, double d, double chord, double panel, double clearance)
    {
        if (clearance <= d + 0.01)
            throw new ArgumentException(UiText.StringTable.GetString3431());
        global::Licensing.StairBuilder2.AddShiftedSegment(solid, outline, start, end, normal, stepDown, d, chord, panel, clearance);
        Vector3d span = end - start;
        // A positive cut removes a band along normal, a negative one adds it, and |cut| ≤ 0.001
        // skips the band.
        double cut = stepDown ? panel + d : d - panel - chord;
        if (Math.Abs(cut) > 0.001)
        {
            using (Polyline band = Rect(start, end, normal, Math.Min(0, cut), Math.Max(0, cut)))
            using (Solid3d bandSolid = ExtrudeClosedPolyline(band, -Vector3d.ZAxis * chord))
                solid.BooleanOperation(cut > 0 ? BooleanOperationType.BoolSubtract : BooleanOperationType.BoolUnite, bandSolid);
        }
        // The bend prism starts at the outline's level when stepping down, or chord lower when
        // not. It is moved along normal by cut − d (13 − 10 = 3 in the earlier example).
        double z = outline.Elevation - (stepDown ? 0 : chord);
        Vector3d vertical = stepDown ? -Vector3d.ZAxis : Vector3d.ZAxis;
        Point3d shiftedOrigin = new Point3d(start.X, start.Y, z) + normal * (cut - d);
        Matrix3d align = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, shiftedOrigin, normal, vertical, normal.CrossProduct(vertical));
        // The prism is extruded along the full start-to-end span, not a unit vector.
        using (Solid3d bend = PrismSolid(d, chord, clearance, align, span))
            solid.BooleanOperation(BooleanOperationType.BoolUnite, bend);
    }

    internal static void AddSteelFlightPart(TelsaNia.Settings s, int i, int r, Point3d origin, double step, SelleTra.FlightPart part, List<Entity> result, List<string> comments)
    {
        bool down = s.FoldMode == 1;
        // DEFAULT is the smallest depth the fold allows, and E is the height of one rise.
        double DEFAULT = EffectiveFoldRadius(s) + s.Steel, E = s.Height / (s.Count + 1.0);
        // Example going up: with Height=2800 and Count=13, E=200. Then r=2, zero origin and Base,
        // Finish=20, Steel=3 and RiserTopGap=2 give 600−20−3−2 = 575.
        double winderYic = down ? (r == 0 ? (origin.Z + s.Base) + (s.AdjustFirstRiser ? s.FirstRiserAdjustment : 0) : (origin.Z + s.Base) + r * E - s.Finish + s.RiserBottomGap) : (origin.Z + s.Base) + (r + 1) * E - s.Finish - s.Steel - s.RiserTopGap;
        // Continuing the example, step=400 makes wic=397 and d=575−397=178, which must exceed
        // DEFAULT+0.01. The error message reports the step as i+1.
        double wic = down ? step : step - s.Steel, d = down ? wic - winderYic : winderYic - wic;
        if (d <= DEFAULT + 0.01)
            throw new ArgumentException(UiText.StringTable.GetString3432() + (i + 1) + UiText.StringTable.GetString3433());
        using (Polyline poly = BuildSteelOutline(s, i, origin, step))
        {
            AddSteelRiserProfile(poly, down, DEFAULT, s.Steel, d, wic, result, comments);
            // Relies on AddSteelRiserProfile having just appended a Solid3d as the last solid in
            // result.
            global::Licensing.StairBuilder2.WriteLevelAttributes(result.OfType<Solid3d>().Last(), E, part.Length);
            global::Stairs.CleatBuilder.PlaceCleats(s, i, part, poly, result, comments);
        }
    }

    internal static Polyline BuildSteelOutline(TelsaNia.Settings s, int i, Point3d origin, double step)
    {
        bool down = s.FoldMode == 1;
        // The two offsets passed to SteelOutline depend on direction: going down uses the setback
        // and DEFAULT, going up uses the front values. The caller owns and disposes the returned
        // polyline.
        double DEFAULT = EffectiveFoldRadius(s) + s.Steel, setback = s.RiserSetback + s.RiserFinishDepth - s.Front;
        double wit = down ? -setback - DEFAULT : s.Front + s.SFront, wsc = down ? s.Back - s.SBack : DEFAULT - setback - s.Steel;
        return TelsaNia.StairCommands.SteelOutline(s, i, wit, wsc, step, origin);
    }
    internal static void AddSteelRiserProfile(Polyline outline, bool lowHigh, double girth, double panel, double d, double chord, List<Entity> result, List<string> comments)
    {
        if (d <= girth + 0.01)
            throw new ArgumentException(UiText.StringTable.GetString3427());
        // The rear setback index picks the edge used when lowHigh is off, and that edge must be
        // straight.
        int zStart = global::Licensing.TreadOutlines.GetRearSetback(outline);
        if (outline.NumberOfVertices < 4 || Math.Abs(outline.GetBulgeAt(lowHigh ? 0 : zStart)) > 1e-9)
            throw new ArgumentException(UiText.StringTable.GetString3428());
        // corner and D run along the chosen straight edge. normal is its horizontal perpendicular,
        // flipped to point toward the opposite vertex end.
        Point3d corner = outline.GetPoint3dAt(lowHigh ? 0 : zStart + 1);
        Vector3d D = outline.GetPoint3dAt(lowHigh ? 1 : zStart) - corner;
        Vector3d normal = D.GetNormal().CrossProduct(Vector3d.ZAxis);
        Point3d end = outline.GetPoint3dAt(lowHigh ? zStart + 1 : 0);
        if (normal.DotProduct(end - corner) < 0) normal = -normal;

        Vector3d vertical = lowHigh ? -Vector3d.ZAxis : Vector3d.ZAxis;
        // The prism starts girth behind the edge at height chord and is extruded along D, so it
        // covers the edge's full length.
        Point3d shiftedOrigin = new Point3d(corner.X, corner.Y, chord) - normal * girth;
        Matrix3d align = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, shiftedOrigin, normal, vertical, normal.CrossProduct(vertical));
        using (Solid3d plate = PrismSolid(girth, panel, d, align, D))
        {
            Solid3d stock = ExtrudeClosedPolyline(outline, -Vector3d.ZAxis * panel);
            try
            {
                stock.BooleanOperation(BooleanOperationType.BoolUnite, plate);
                global::Licensing.StairBuilder2.AddSideSegment(stock, outline, lowHigh, girth, panel, d);
                global::Licensing.BoltHoleTool.SetSurface(stock, outline.Elevation, panel);
                result.Add(stock);
                comments.Add(UiText.StringTable.GetString1551());
            }
            catch
            {
                stock.Dispose();
                throw;
            }
        }
    }
}
}
