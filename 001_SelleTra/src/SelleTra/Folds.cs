/*
 * Recognises a fold in an AutoCAD solid made of two flat plates joined by a cylindrical bend, and
 * turns it into two plate conversion requests plus the bend span and inner radius. Recognise walks
 * the solid's boundary faces once. It records every cylinder's origin, axis and radius, and
 * rebuilds each planar face as a region through BuildRegion to extract its contours. It then pairs
 * coaxial cylinders, whose radius difference gives the thickness, and tries perpendicular plane
 * faces tangent to the outer cylinder. BuildPlateRequest shifts each face to its midsurface and
 * cuts the contour at the bend line. Any exception yields null, and the planes held by collected
 * faces are disposed at the end.
 */
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using App.FieldReset;
using System;
using System.Collections.Generic;
using System.Linq;
using UiText;
using Face = Autodesk.AutoCAD.BoundaryRepresentation.Face;
using BulgeVertex = App.FieldReset.BulgePolyline.BulgeVertex;
using Vector2D = App.FieldReset.BulgePolyline.Vector2D;

namespace SelleTra
{
    /// <summary>Two plates joined by a curved flange, authored as separate Advance plate parts.</summary>
    public sealed class AdvanceFoldDefinition
    {
        /// <summary>
        /// First and Second are the two plate requests, Start and End bound their common span along
        /// the fold axis, and Radius is the inner cylinder's radius.
        /// </summary>
        public AdvanceConversionRequest First, Second;
        public Point3d Start, End;
        public double Radius;
    }

    /// <summary>Fold geometry is derived directly from the solid: the cylinder faces supply
    /// the axis and radius, and each plate face supplies its midsurface contour.</summary>
    public static class AdvanceFoldGeometry
    {
        /// <summary>A straight edge becomes a line between its vertices; any other edge is converted
        /// from its curve geometry.</summary>
        private static Curve ToCurve(Edge edge, Curve3d geometry)
        {
            // Linear geometry becomes a Line between the edge's two vertex points; the vertex
            // objects are disposed once their points are read.
            if (geometry is LinearEntity3d)
                using (var start = edge.Vertex1)
                using (var end = edge.Vertex2)
                    return new Line(start.Point, end.Point);
            return Curve.CreateFromGeCurve(geometry);
        }

        /// <summary>Rebuilds the face's boundary loops as a region, or null when they do not form
        /// exactly one region.</summary>
        private static Region BuildRegion(Face face)
        {
            using (DBObjectCollection curves = new DBObjectCollection())
            {
                try
                {
                    foreach (BoundaryLoop loop in face.Loops)
                    {
                        using (loop)
                        {
                            foreach (Edge edge in loop.Edges)
                            {
                                using (edge)
                                {
                                    using (Curve3d source = edge.Curve)
                                    {
                                        // External curves are unwrapped to their native curve,
                                        // which is disposed after the database curve has been
                                        // created from it.
                                        if (source is ExternalCurve3d externalCurve) using (Curve3d native = externalCurve.NativeCurve) curves.Add(ToCurve(edge, native));
                                        else curves.Add(ToCurve(edge, source));
                                    }
                                }
                            }
                        }
                    }
                    // The loops may produce several regions or none; only a single region is
                    // accepted.
                    DBObjectCollection regions = Region.CreateFromCurves(curves);
                    try
                    {
                        // A clone is returned because the finally block disposes every region that
                        // CreateFromCurves produced, including the one chosen.
                        return regions.Count == 1 ? (Region)regions[0].Clone() : null;
                    }
                    finally { foreach (DBObject item in regions) item.Dispose(); }
                }
                finally { foreach (DBObject item in curves) item.Dispose(); }
            }
        }

        /// <summary>
        /// Works in a local frame where x runs along the fold axis, y = normal × x, and the origin
        /// lies on the midsurface. The contour is rotated to start after its best axis-parallel
        /// straight edge, then cut against the bend line, mapped back to 3D and oriented positively
        /// about the normal. It throws when the face has other than one contour or no usable edge.
        /// </summary>
        private static AdvanceConversionRequest BuildPlateRequest(FoldFace face, double thickness, Point3d bend, Vector3d axis)
        {
            if (face.Contours.Length != 1) throw new ArgumentException(StringTable.GetString787());
            Vector3d n = face.Plane.Normal.GetNormal();
            Vector3d x = axis.GetNormal();
            Vector3d y = n.CrossProduct(x).GetNormal();
            // Recognise only passes faces at outer radius along their normal from the axis, so
            // stepping half the thickness against the normal moves toward the axis onto the
            // midsurface.
            Point3d mid = face.Plane.PointOnPlane - n * thickness / 2d;
            AdvancePlateContour contour = face.Contours[0];
            Point3d[] offsetPoints = contour.Points.Select(point => point - n * thickness / 2d).ToArray();
            int earliest = -1;
            double bestScore = double.MaxValue;
            // Start from the straight edge running along the fold axis that lies closest to the bend line.
            for (int i = 0; i < offsetPoints.Length; i++)
            {
                Vector3d edgeVector = offsetPoints[(i + 1) % offsetPoints.Length] - offsetPoints[i];
                // Edges shorter than 0.001 and arc edges, those with a nonzero bulge, are skipped.
                if (edgeVector.Length < .001 || Math.Abs(contour.Bulges[i]) > 1e-8) continue;
                Vector3d edgeDirection = edgeVector.GetNormal();
                // The edge must be parallel to the axis in either direction, to a cosine of
                // 0.999999.
                if (Math.Abs(edgeDirection.DotProduct(axis)) < .999999) continue;
                Vector3d toPoint = offsetPoints[i] - bend;
                // Only the distance perpendicular to the axis counts: a point 5 along the axis and
                // 3 beside the bend line scores 3.
                double spanProjection = toPoint.DotProduct(axis);
                Vector3d planarOffset = toPoint - axis * spanProjection;
                double planarDistance = planarOffset.Length;
                // Strict comparison keeps the lowest index when two edges tie.
                if (planarDistance >= bestScore) continue;
                bestScore = planarDistance;
                earliest = i;
            }
            if (earliest < 0) throw new ArgumentException(StringTable.GetString788());
            List<BulgeVertex> result = new List<BulgeVertex>();
            // Reading starts at the vertex after the chosen edge's start, so that start vertex
            // comes last. With 4 points and earliest = 2 the order is 3, 0, 1, 2. The last
            // vertex's bulge is forced to 0 because it begins the straight edge that closes the
            // loop.
            for (int o = 1; o <= offsetPoints.Length; o++)
            {
                int index = (earliest + o) % offsetPoints.Length;
                Vector3d uv = offsetPoints[index] - mid;
                result.Add(new BulgeVertex(uv.DotProduct(x), uv.DotProduct(y), o == offsetPoints.Length ? 0 : contour.Bulges[index]));
            }
            // q is the bend point's y coordinate, so p and u span the line y = q, which runs
            // parallel to the axis through the bend.
            Vector3d midRelative = bend - mid;
            double q = midRelative.DotProduct(y);
            Vector2D p = new Vector2D(0, q);
            Vector2D u = new Vector2D(1, q);
            // The contour is passed through TrimToPoint against that line twice, first with the
            // flag true, then false.
            result = BulgePolyline.TrimToPoint(result, p, u, true);
            result = BulgePolyline.TrimToPoint(result, p, u, false);
            var plate = new AdvancePlateContour { Points = result.Select(vertex => mid + x * vertex.Point.X + y * vertex.Point.Y).ToArray(), Bulges = result.Select(vertex => vertex.Bulge).ToArray() };
            // A negative signed area about n means clockwise winding, so the contour is reversed
            // to keep every plate consistent.
            if (AdvancePlateGeometry.ComputeSignedArea(plate, n) < 0) plate = AdvancePlateGeometry.ReverseContour(plate);
            return new AdvanceConversionRequest { PlateMiddle = plate.Points, PlateContours = new[] { plate }, PlateNormal = n, Thickness = thickness };
        }

        /// <summary>Recognise a fold from the solid's own boundary faces. Two coaxial cylinder faces
        /// supply the fold axis, thickness and radius, and two perpendicular plane faces tangent to the
        /// outer cylinder supply the plates' midsurface contours.</summary>
        public static AdvanceFoldDefinition Recognise(Solid3d solid)
        {
            // Each FoldFace owns a Plane, and all of them are disposed in the outer finally
            // whatever the result.
            var regionFaces = new List<FoldFace>();
            try
            {
                var cylinders = new List<CylinderInfo>();
                using (var brep = new Brep(solid))
                    foreach (var swept in brep.Faces)
                    {
                        using (swept)
                        {
                            using (var surfaceInstance = swept.Surface)
                            {
                                // Bounded external surfaces are unwrapped to their base surface;
                                // both paths record the cylinder with a unit axis.
                                if (surfaceInstance is ExternalBoundedSurface external)
                                {
                                    using (var baseSurface = external.BaseSurface)
                                        if (baseSurface is Cylinder baseCylinder) cylinders.Add(new CylinderInfo { Origin = baseCylinder.Origin, Axis = baseCylinder.AxisOfSymmetry.GetNormal(), Radius = baseCylinder.Radius });
                                }
                                else if (surfaceInstance is Cylinder cylinder) cylinders.Add(new CylinderInfo { Origin = cylinder.Origin, Axis = cylinder.AxisOfSymmetry.GetNormal(), Radius = cylinder.Radius });
                            }
                            var workingPlane = AdvancePlateGeometry.GetPlane(swept);
                            // Faces that are not planar, including the cylinders, stop here.
                            if (workingPlane == null) continue;
                            try
                            {
                                using (Region sourceRegion = BuildRegion(swept))
                                {
                                    // Continuing inside the try still runs the finally, which
                                    // disposes the plane.
                                    if (sourceRegion == null) continue;
                                    AdvancePlateContour[] contours = AdvancePlateGeometry.ExtractContours(sourceRegion, workingPlane.Normal);
                                    regionFaces.Add(new FoldFace { Plane = workingPlane, Contours = contours, Area = sourceRegion.Area });
                                    // Clearing the local hands ownership of the plane to the
                                    // FoldFace, so the finally block does not dispose it.
                                    workingPlane = null;
                                }
                            }
                            finally { workingPlane?.Dispose(); }
                        }
                    }

                // Larger radii are tried first as the outer cylinder. The inner loop also sees the
                // outer cylinder itself, which the thickness test rejects.
                foreach (var outer in cylinders.OrderByDescending(candidate => candidate.Radius))
                {
                    foreach (var inner in cylinders)
                    {
                        double t = outer.Radius - inner.Radius;
                        // Thickness is the radius difference and must be at least 0.001. The inner
                        // radius must be positive and the axes parallel.
                        if (t < .001 || inner.Radius < .001 || Math.Abs(outer.Axis.DotProduct(inner.Axis)) < .999999) continue;
                        Vector3d axisOffset = inner.Origin - outer.Origin;
                        // Removing the along-axis part of the origin offset leaves the distance
                        // between the two axis lines, which must be within 0.001 for the cylinders
                        // to be coaxial.
                        Vector3d centreOffset = axisOffset - outer.Axis * axisOffset.DotProduct(outer.Axis);
                        if (centreOffset.Length > .001) continue;

                        // Candidate planes have a normal perpendicular to the axis and lie at
                        // outer radius from it along that normal. Their area must exceed 4t², so
                        // 16 for t = 2. The largest come first.
                        List<FoldFace> candidates = regionFaces.Where(plane => Math.Abs(plane.Plane.Normal.DotProduct(outer.Axis)) < 1e-6 && Math.Abs((plane.Plane.PointOnPlane - outer.Origin).DotProduct(plane.Plane.Normal) - outer.Radius) < .001 && plane.Area > t * t * 4).OrderByDescending(plane => plane.Area).ToList();
                        for (int i = 0; i < candidates.Count; i++)
                            for (int j = i + 1; j < candidates.Count; j++)
                            {
                                FoldFace first = candidates[i], second = candidates[j];
                                // Only plates at right angles are paired.
                                if (Math.Abs(first.Plane.Normal.DotProduct(second.Plane.Normal)) > 1e-6) continue;
                                // The midplanes lie at R − t/2 along each normal, so their
                                // intersection is the bend point. With R = 10 and t = 2, it lies 9
                                // along each normal from the axis origin.
                                Point3d bend = outer.Origin + (first.Plane.Normal + second.Plane.Normal) * (outer.Radius - t / 2);
                                AdvanceConversionRequest firstRequest = BuildPlateRequest(first, t, bend, outer.Axis);
                                AdvanceConversionRequest secondRequest = BuildPlateRequest(second, t, bend, outer.Axis);
                                // Each plate's span is the axial position of its first and last
                                // midsurface points, measured from the bend.
                                double[] firstSpan = new[] { firstRequest.PlateMiddle.First(), firstRequest.PlateMiddle.Last() }.Select(point => (point - bend).DotProduct(outer.Axis)).ToArray();
                                double[] secondSpan = new[] { secondRequest.PlateMiddle.First(), secondRequest.PlateMiddle.Last() }.Select(point => (point - bend).DotProduct(outer.Axis)).ToArray();
                                // The fold covers only the overlap of both spans, and an overlap
                                // under 0.001 rejects the pair.
                                double start = Math.Max(firstSpan.Min(), secondSpan.Min()), end = Math.Min(firstSpan.Max(), secondSpan.Max());
                                if (end - start < .001) continue;
                                return new AdvanceFoldDefinition { First = firstRequest, Second = secondRequest, Start = bend + outer.Axis * start, End = bend + outer.Axis * end, Radius = inner.Radius };
                            }
                    }
                }
                // No coaxial pair with a valid plate pair was found.
                return null;
            }
            catch (System.Exception) { return null; }
            finally { foreach (var plane in regionFaces) plane.Dispose(); }
        }

        /// <summary>
        /// The origin, unit axis and radius of one cylinder face.
        /// </summary>
        private sealed class CylinderInfo
        {
            internal Point3d Origin;
            internal Vector3d Axis;
            internal double Radius;
        }

        /// <summary>
        /// A planar face with its contours and region area; disposing it disposes the plane it
        /// owns.
        /// </summary>
        private sealed class FoldFace : IDisposable
        {
            internal Plane Plane;
            internal AdvancePlateContour[] Contours;
            internal double Area;

            public void Dispose()
            {
                Plane.Dispose();
            }
        }
    }
}
