/*
 * Checks whether a stretch of the model's plan route is straight and, if so, builds a transform
 * that lays rail geometry along it. TryBuildPathSegment walks the route parts, gathers their
 * start, interior-vertex and end points inside the range, flags any arc, and lets LineChecker
 * decide. BuildRailSolids then uses the resulting frame to extrude a mount solid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using IxteRo;
using SelleTra;
using UiText;

namespace App.FieldReset;

internal static class RailRouteBuilder
{
    /// <summary>
    /// On failure it returns false and leaves the identity transform; on success local X measures
    /// distance along the plan.
    /// </summary>
    private static bool TryBuildPathSegment(Model model, double startDistance, double endDistance, double localOriginX, double localOriginY, out Matrix3d alignmentTransform)
    {
        alignmentTransform = Matrix3d.Identity;
        double from = Math.Max(0, startDistance);
        double to = Math.Min(model.Plan.Length, endDistance);
        double z0 = 0;
        var output = new List<double[]>();
        bool hasCurve = false;
        foreach (RoutePart part in model.Plan.Parts)
        {
            // z0 and next are the cumulative plan distances at this part's ends; parts outside
            // [from, to], within a 1e-6 tolerance, are skipped.
            double next = z0 + part.Length;
            if (next <= from + 1e-6 || z0 >= to - 1e-6)
            {
                z0 = next;
                continue;
            }
            double a = Math.Max(from, z0) - z0;
            double b = Math.Min(to, next) - z0;
            Point3d start = part.At(a);
            output.Add(new[] { start.X, start.Y });
            Polyline poly = part.Curve as Polyline;
            // A curve that is neither a Line nor a Polyline counts as curved without inspection.
            if (!(part.Curve is Line) && poly is null)
            {
                hasCurve = true;
            }
            else if (poly is not null)
            {
                if (poly.Closed) hasCurve = true;
                for (int i = 0; i < poly.NumberOfVertices - 1; i++)
                {
                    double d0 = poly.GetDistanceAtParameter(i);
                    double d1 = poly.GetDistanceAtParameter(i + 1);
                    // Reversed parts get mirrored distances to match part.At; the swap keeps d0
                    // below d1.
                    if (part.Reverse) { double old = d0; d0 = part.Length - d1; d1 = part.Length - old; }
                    // Only bulged segments overlapping (a, b) mark the range as curved.
                    if (d1 <= a + 1e-6 || d0 >= b - 1e-6 || Math.Abs(poly.GetBulgeAt(i)) <= 1e-12) continue;
                    hasCurve = true;
                }
                var interior = new List<Tuple<double, Point3d>>();
                for (int i = 0; i < poly.NumberOfVertices; i++)
                {
                    double distance = poly.GetDistanceAtParameter(i);
                    if (part.Reverse) distance = part.Length - distance;
                    if (distance <= a + 1e-6 || distance >= b - 1e-6) continue;
                    interior.Add(Tuple.Create(distance, poly.GetPoint3dAt(i)));
                }
                foreach (Tuple<double, Point3d> item in interior.OrderBy(q => q.Item1))
                    output.Add(new[] { item.Item2.X, item.Item2.Y });
            }
            Point3d end = part.At(b);
            output.Add(new[] { end.X, end.Y });
            z0 = next;
        }
        if (!LineChecker.IsCollinear(output, hasCurve)) return false;
        Point3d center = model.Plan.At(from);
        Vector3d axis = new Vector3d(output.Last()[0] - output[0][0], output.Last()[1] - output[0][1], 0).GetNormal();
        // With from = 10, plan point (110, 0) and axis (1, 0), center becomes (100, 0), so local X
        // = 10 lands on the segment start.
        center -= axis * from;
        // Local X follows the route, local Y becomes world up at BaseZ, and local Z is their cross
        // product.
        alignmentTransform = Matrix3d.AlignCoordinateSystem(new Point3d(localOriginX, localOriginY, 0), Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, new Point3d(center.X, center.Y, model.BaseZ), axis, Vector3d.ZAxis, axis.CrossProduct(Vector3d.ZAxis));
        return true;
    }

    /// <summary>
    /// Reports only whether the whole plan is straight; the frame is discarded.
    /// </summary>
    internal static bool ComputeDefaultFrame(Model model) => TryBuildPathSegment(model, 0, model.Plan.Length, 0, 0, out _);

    internal static bool BuildRailSolids(Model model, System.Xml.Linq.XElement pathSegment, System.Xml.Linq.XElement mounts, Polyline unitPath, List<Entity> entities, List<string> labels, double startDistance, double endDistance)
    {
        if (!TryBuildPathSegment(model, startDistance, endDistance, Workflow.ReadDouble(pathSegment, StringTable.GetString65(), 0), Workflow.ReadDouble(pathSegment, StringTable.GetString66(), 0), out Matrix3d alignment)) return false;
        // Mounts default to on; solid and label are appended together so both lists keep matching
        // indexes, and the width falls back to model.Width.
        if (Workflow.ReadBool(mounts, StringTable.GetString945(), true))
        { Solid3d path = RailSolidBuilder.ExtrudeFlat(unitPath, alignment, Workflow.ReadDouble(mounts, StringTable.GetMountGapKey(), model.Width)); entities.Add(path); labels.Add(StringTable.GetMountLabel()); }
        return true;
    }
}
