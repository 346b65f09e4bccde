/*
 * Trims the tread solids added for one flight part so that nothing extends past the part's cut
 * plane. The cut point and the along and across directions come from the part's centre line in
 * world coordinates. Each tread solid from index start onward is intersected with a box that ends
 * at that plane.
 */
using System;
using System.Collections.Generic;
using UiText;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Licensing;
using SelleTra;

namespace App.FieldReset
{
    internal static class StairCutter
    {
        internal static void CutStairSolids(StraightSettings settings, StraightPart part, Point3d basePoint, List<Entity> objects, List<string> names, int start)
        {
            if (!FlightChecks.NeedsCut(settings, part)) return;
            double cutLength = FlightChecks.GetCutLength(settings, part);
            Point3d cutPoint = StraightStair.ToWorldPoint(settings, basePoint, (part.InnerX + part.OuterX) / 2 + part.TangentX * cutLength, (part.InnerY + part.OuterY) / 2 + part.TangentY * cutLength, 0);
            // Subtracting two transformed points removes the translation and leaves only the
            // tangent's direction.
            Vector3d along = StraightStair.ToWorldPoint(settings, Point3d.Origin, part.TangentX, part.TangentY, 0) - StraightStair.ToWorldPoint(settings, Point3d.Origin, 0, 0, 0);
            along = along.GetNormal();
            Vector3d across = Vector3d.ZAxis.CrossProduct(along);
            for (int j = start; j < objects.Count; j++)
            {
                if (names[j] != StringTable.GetTreadSolidName()) continue;
                if (!(objects[j] is Solid3d solid)) continue;
                Extents3d e = solid.GeometricExtents;
                double min = double.PositiveInfinity, max = double.NegativeInfinity, senior = 0;
                // The four plan corners of the solid's extents are measured from the cut point.
                // This gives min and max along the tangent, and senior as the widest sideways
                // reach.
                foreach (double x in new[] { e.MinPoint.X, e.MaxPoint.X })
                    foreach (double y in new[] { e.MinPoint.Y, e.MaxPoint.Y })
                    {
                        var corner = new Point3d(x, y, cutPoint.Z) - cutPoint;
                        double d = corner.DotProduct(along);
                        min = Math.Min(min, d);
                        max = Math.Max(max, d);
                        senior = Math.Max(senior, Math.Abs(corner.DotProduct(across)));
                    }
                // A solid that lies wholly at or behind the cut plane is left untouched.
                if (max <= 1e-5) continue;
                double depth = Math.Max(1, senior * 2 + 200);
                // CreateBox centres the box on its origin, so placing it half its length behind
                // the cut point makes it end at the cut plane. For example, min -300 gives a
                // length of 400, reaching 100 past the rearmost corner.
                double overlap = Math.Max(1, -min + 100);
                double height = e.MaxPoint.Z - e.MinPoint.Z + 200;
                Point3d center = new(cutPoint.X, cutPoint.Y, (e.MinPoint.Z + e.MaxPoint.Z) / 2);
                Point3d origin = center - along * (overlap / 2);
                using (var cut = new Solid3d())
                {
                    cut.CreateBox(overlap, depth, height);
                    cut.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis,
                        Vector3d.YAxis, Vector3d.ZAxis, origin, along, across, Vector3d.ZAxis));
                    solid.BooleanOperation(BooleanOperationType.BoolIntersect, cut);
                    StairBuilder2.AddPlacementElement(solid, cutPoint, along);
                }
                // A cut that leaves no volume is an error.
                if (solid.MassProperties.Volume <= 0.001) throw new ArgumentException(StringTable.GetEmptyCutMessage());
            }
        }
    }
}
