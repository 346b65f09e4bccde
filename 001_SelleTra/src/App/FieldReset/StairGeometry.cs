/*
 * Cuts notches out of the lower steps' stringer geometry, working on a pair of parallel lists that
 * hold entities and their kind tags. ApplyBullnoseCuts first checks the element's cut settings and
 * the stair model. It returns early when cutting is off or this side is not selected, and throws
 * when the model cannot take cuts. It then asks BullnoseStringerRules for the cut spans and drops
 * entries of one kind. Each flat profile has a rectangle per cut subtracted as regions, and
 * RegionOutline traces the result back into a polyline. Each solid has an extruded rectangle per
 * cut subtracted, placed in the stair's local frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Stairs;
using NorvaRo;
using SelleTra;
using UiText;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace App.FieldReset;

internal static class StairGeometry
{
    /// <summary>
    /// Builds a closed four-vertex polyline with straight edges, running (x0,y0), (x1,y0), (x1,y1),
    /// (x0,y1). It is counterclockwise when x0&lt;x1 and y0&lt;y1, but that order is not checked.
    /// </summary>
    private static Polyline RectangleOutline(double x0, double x1, double y0, double y1)
    {
        var outline = new Polyline(4);
        outline.AddVertexAt(0, new Point2d(x0, y0), 0.0, 0.0, 0.0);
        outline.AddVertexAt(1, new Point2d(x1, y0), 0.0, 0.0, 0.0);
        outline.AddVertexAt(2, new Point2d(x1, y1), 0.0, 0.0, 0.0);
        outline.AddVertexAt(3, new Point2d(x0, y1), 0.0, 0.0, 0.0);
        outline.Closed = true;
        return outline;
    }

    /// <summary>
    /// Turns a region back into one closed polyline by exploding it and chaining the pieces end to
    /// end within 0.001. It throws ArgumentException when a piece is not a curve, nothing comes
    /// out, the chain breaks, a curve is neither line nor arc, the loop closes with pieces left, or
    /// the result is open or has fewer than three vertices. The caller owns the returned polyline.
    /// </summary>
    private static Polyline RegionOutline(Region region)
    {
        var pieces = new DBObjectCollection();
        region.Explode(pieces);
        var curves = new List<Curve>();
        try
        {
            foreach (DBObject piece in pieces)
            {
                var curve = piece as Curve;
                if (curve == null)
                {
                    piece.Dispose();
                    throw new ArgumentException(StringTable.GetString3838());
                }

                curves.Add(curve);
            }

            if (curves.Count == 0) throw new ArgumentException(StringTable.GetString3839());
            var remaining = new List<Curve>(curves);
            var outline = new Polyline();
            try
            {
                var start = remaining[0].StartPoint;
                var current = start;
                // The lambda captures current itself, so each FirstOrDefault call matches against
                // the point reached so far rather than the start.
                Func<Curve, bool> touches = c =>
                    c.StartPoint.DistanceTo(current) < 0.001 || c.EndPoint.DistanceTo(current) < 0.001;
                while (remaining.Count > 0)
                {
                    Curve? next = remaining.FirstOrDefault(touches);
                    if (next == null) throw new ArgumentException(StringTable.GetString3840());
                    // A curve that meets current only at its end point is walked backwards, and
                    // its start point becomes the next point.
                    var reversed = next.StartPoint.DistanceTo(current) >= 0.001;
                    double bulge = 0.0;
                    var arc = next as Arc;
                    if (arc != null)
                    {
                        // The sweep wraps past zero: start 350°, end 10° gives −340°, plus 360°
                        // makes 20°. Bulge is tan of a quarter of the sweep, so a quarter circle
                        // gives tan(22.5°) ≈ 0.414. A negative normal or a reversed walk flips the
                        // sign.
                        double sweep = arc.EndAngle - arc.StartAngle;
                        if (sweep < 0.0) sweep += Math.PI * 2.0;
                        bulge = Math.Tan(sweep / 4.0) * (arc.Normal.Z < 0.0 ? -1 : 1) * (reversed ? -1 : 1);
                    }
                    else if (next is not Line)
                    {
                        throw new ArgumentException(StringTable.GetString3841());
                    }

                    // Each vertex is the start of the segment just chosen and carries that
                    // segment's bulge. The last segment back to start comes from Closed rather
                    // than an extra vertex.
                    outline.AddVertexAt(outline.NumberOfVertices, new Point2d(current.X, current.Y), bulge, 0.0, 0.0);
                    current = reversed ? next.StartPoint : next.EndPoint;
                    remaining.Remove(next);
                    // Reaching start with pieces left means the region holds more than one loop,
                    // which one polyline cannot hold.
                    if (current.DistanceTo(start) < 0.001 && remaining.Count > 0)
                        throw new ArgumentException(StringTable.GetString3842());
                }

                if (current.DistanceTo(start) > 0.001 || outline.NumberOfVertices < 3)
                    throw new ArgumentException(StringTable.GetString3843());
                outline.Closed = true;
                return outline;
            }
            catch
            {
                // The half-built polyline is freed only on failure; on success it passes to the
                // caller.
                outline.Dispose();
                throw;
            }
        }
        finally
        {
            // The exploded pieces only supply coordinates, so they are disposed whether tracing
            // succeeds or not.
            foreach (Curve curve in curves) curve.Dispose();
        }
    }

    /// <summary>
    /// Entries removed from entities and kinds are disposed and dropped from both lists. Each flat
    /// profile is disposed and replaced in its slot by a new polyline. The method also returns
    /// unchanged when the step count is zero or when element carries the attribute read at the next
    /// check with a value other than 1.0.
    /// </summary>
    internal static void ApplyBullnoseCuts(Database database, Model model, XElement element,
        List<Entity> entities, List<string> kinds)
    {
        XElement cutSettings = element.Element(StringTable.GetString943());
        int cutMode = (int)Workflow.ReadDouble(cutSettings, StringTable.GetString3552(), 0.0);
        if (cutMode == 0) return;
        // Models that are manually developed, surveyed, or have added lower steps or length are
        // refused.
        if (ManualDevelopment.Is(element) || model.Surveyed || model.AddedLowerSteps > 0 ||
            model.AddedLower > 0.0)
            throw new ArgumentException(StringTable.GetString3844());
        XElement sourceSettings = Workflow.Source(database, (string?)element.Attribute(StringTable.GetString966()))
            .Element(StringTable.GetString68());
        int stepCount = (int)Workflow.ReadDouble(sourceSettings, StringTable.GetString210(), 0.0);
        if (stepCount == 0) return;
        if (element.Attribute(StringTable.GetString51()) != null &&
            Workflow.ReadDouble(element, StringTable.GetString51(), 1.0) != 1.0)
            return;
        if (StringerBuilder.IsEnabled(cutSettings)) throw new ArgumentException(StringTable.GetString3845());
        // The first stepCount steps must exist, all have the one expected kind, and none may be a
        // landing.
        if (model.Steps.Count < stepCount ||
            model.Steps.Take(stepCount).Any(s => s.Kind != StringTable.GetCachedString420() || s.Landing))
            throw new ArgumentException(StringTable.GetString3846());
        // side 2 selects both sides; 0 selects the role ending in the first suffix and 1 the
        // other. openSides works as a two-bit mask: 1 or 3 opens the first side, 2 or 3 the
        // second.
        int side = (int)Workflow.ReadDouble(sourceSettings, StringTable.GetString3038(), 2.0);
        int openSides = (int)Workflow.ReadDouble(sourceSettings, StringTable.GetString3040(), 0.0);
        bool firstSide = model.Role.EndsWith(StringTable.GetString954());
        bool secondSide = model.Role.EndsWith(StringTable.GetString953());
        if (!firstSide && !secondSide) throw new ArgumentException(StringTable.GetString3847());
        if (side != 2 && side != (firstSide ? 0 : 1)) return;
        // && binds tighter than ||. The end is open when that setting is zero and exactly two
        // steps are cut, or when the mask opens this side.
        bool openEnd = Workflow.ReadDouble(sourceSettings, StringTable.GetString3039(), 0.0) == 0.0 && stepCount == 2 ||
                       (firstSide ? openSides == 1 || openSides == 3 : openSides == 2 || openSides == 3);
        // Step heights are passed relative to BaseZ. Steel thicknesses go in as 0 when the model
        // has no steel treads or risers.
        List<BullnoseStringerRules.Cut> cuts = BullnoseStringerRules.Cuts(cutMode, stepCount,
            model.Steps.Select(s => s.Length).ToArray(),
            model.Steps.Select(s => s.Z - model.BaseZ).ToArray(),
            openEnd, model.FinishThickness, model.HasSteelTreads ? model.SteelThickness : 0.0,
            model.RiserSetback, model.RiserFinishDepth,
            model.HasSteelRisers ? model.SteelRiserThickness : 0.0, Workflow.ReadDouble(cutSettings,
                StringTable.GetString3556(), 2.0));
        double offsetX = Workflow.ReadDouble(element, StringTable.GetString65(), 0.0);
        double offsetY = Workflow.ReadDouble(element, StringTable.GetString66(), 0.0);
        // Top lies 1e6 above the finished height so every cut rectangle clears all geometry
        // upward. Depth adds 20 to the width so each extrusion passes fully through a solid.
        double top = model.FinishedHeight + 1e+06;
        double depth = Workflow.ReadDouble(cutSettings, StringTable.GetString1384(), model.Width) + 20.0;
        Vector3d direction = model.Plan.Tangent(0.0);
        direction = new Vector3d(direction.X, direction.Y, 0.0).GetNormal();
        Point3d origin = model.Plan.At(0.0);
        // Maps local X to the horizontal plan direction at parameter 0 and local Y to world up,
        // with the origin at the plan start on BaseZ. A rectangle drawn in run/height coordinates
        // therefore stands upright along the stair and extrudes sideways.
        Matrix3d transform = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis,
            Vector3d.YAxis, Vector3d.ZAxis, new Point3d(origin.X, origin.Y, model.BaseZ), direction,
            Vector3d.ZAxis, direction.CrossProduct(Vector3d.ZAxis));
        // Walking backwards keeps RemoveAt from shifting indices still to be visited.
        for (int i = entities.Count - 1; i >= 0; i--)
        {
            if (kinds[i] == StringTable.GetString3848())
            {
                entities[i].Dispose();
                entities.RemoveAt(i);
                kinds.RemoveAt(i);
            }
        }

        for (int i = 0; i < entities.Count; i++)
        {
            if (kinds[i] == StringTable.GetString970())
            {
                // Flat profiles are cut in drawing coordinates, so rectangles are shifted by the
                // element's X/Y offsets. Solids below use unshifted values under transform.
                using (Region region = RailSolidBuilder.RegionOf(entities[i]))
                {
                    foreach (BullnoseStringerRules.Cut cut in cuts)
                    {
                        // A cut whose Above is −∞ starts at −1e6, so it reaches below all
                        // geometry.
                        using (Polyline rectangle = RectangleOutline(offsetX + cut.Start, offsetX + cut.End,
                                   offsetY + (double.IsNegativeInfinity(cut.Above)
                                       ? -1e+06
                                       : cut.Above), offsetY + top))
                        using (Region cutRegion = RailSolidBuilder.RegionOf(rectangle))
                        {
                            region.BooleanOperation(BooleanOperationType.BoolSubtract, cutRegion);
                        }
                    }

                    // The cut region is traced back into a polyline, which takes over the old
                    // entity's slot.
                    Polyline outline = RegionOutline(region);
                    entities[i].Dispose();
                    entities[i] = outline;
                }
            }
            else if (kinds[i] == StringTable.GetString1933())
            {
                var solid = entities[i] as Solid3d;
                // Entries of this kind that are not solids are left as they are.
                if (solid == null) continue;
                foreach (BullnoseStringerRules.Cut cut in cuts)
                {
                    using (Polyline rectangle = RectangleOutline(
                               cut.Start, cut.End, double.IsNegativeInfinity(cut.Above)
                                   ? -1e+06
                                   : cut.Above, top))
                    using (Solid3d cutSolid = RailSolidBuilder.ExtrudeFlat(rectangle, transform, depth))
                    {
                        solid.BooleanOperation(BooleanOperationType.BoolSubtract, cutSolid);
                    }
                }

                // A solid left with almost no volume means the cuts removed it, which is rejected.
                if (solid.MassProperties.Volume <= 0.001)
                    throw new ArgumentException(StringTable.GetString3849());
            }
        }
    }
}
