/*
 * Recognises a Solid3d as a flat plate and describes it by closed outlines made of points and
 * bulges. Recognise collects the solid's vertices and one axis per distinct planar-face normal
 * (via GetPlane), measures the solid's extent along each axis, and cuts it halfway through.
 * ExtractContours explodes that section into curves, AddSegments turns them into start/end/bulge
 * segments, and the segments are chained into closed loops. ComputeSignedArea and ReverseContour
 * then order and orient the loops: the largest comes first with positive winding about the normal,
 * and the others are wound the opposite way.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Stairs;
namespace SelleTra;

/// <summary>
/// A closed outline: segment i runs from Points[i] to Points[(i + 1) % Length] and Bulges[i] is its
/// bulge, the tangent of a quarter of its included angle, zero for a straight edge.
/// </summary>
public sealed class AdvancePlateContour
{
    public Point3d[] Points;
    public double[] Bulges;
}

public static class AdvancePlateGeometry
{
    /// <summary>
    /// Returns null when the surface, or the base surface of a bounded one, is not a plane;
    /// otherwise a new Plane whose normal is reversed when the face is not oriented like its
    /// surface. The caller disposes it.
    /// </summary>
    internal static Plane GetPlane(Face face)
    {
        using var surface = face.Surface;
        if (surface is ExternalBoundedSurface external)
        {
            if (!external.IsPlane)
                return null;
            using var baseSurface = external.BaseSurface;
            return baseSurface is not Plane basePlane
                ? null
                : new Plane(basePlane.PointOnPlane, basePlane.Normal * (face.IsOrientToSurface ? 1 : -1));
        }

        return surface is not Plane plane
            ? null
            : new Plane(plane.PointOnPlane, plane.Normal * (face.IsOrientToSurface ? 1 : -1));
    }

    private sealed class ContourSegment
    {
        internal Point3d Start, End;
        internal double Bulge;
    }

    /// <summary>
    /// The bulge is positive when the curve's own normal points the same way as the plate normal
    /// and negative otherwise; a quarter arc has magnitude tan(π/8) ≈ 0.414. Any curve other than a
    /// line, arc or circle raises ArgumentException.
    /// </summary>
    private static void AddSegments(Curve curve, Vector3d normal,
        List<ContourSegment> segments)
    {
        if (curve is Line line)
            segments.Add(new ContourSegment
            {
                Start = line.StartPoint,
                End = line.EndPoint
            });
        else if (curve is Arc arc)
            segments.Add(new ContourSegment
            {
                Start = arc.StartPoint,
                End = arc.EndPoint,
                Bulge = Math.Tan(arc.TotalAngle / 4) * Math.Sign(arc.Normal.DotProduct(normal))
            });
        else if (curve is Circle circle)
        {
            // A full circle's start and end coincide, so it is split at two diametrically opposite
            // points into two half arcs with bulge ±1, the tangent of π/4.
            var first = circle.Center + circle.Normal.GetPerpendicularVector()
                .GetNormal() * circle.Radius;
            var second = circle.Center - (first - circle.Center);
            var sign = Math.Sign(circle.Normal.DotProduct(normal));
            segments.Add(new ContourSegment
            {
                Start = first,
                End = second,
                Bulge = sign
            });
            segments.Add(new ContourSegment
            {
                Start = second,
                End = first,
                Bulge = sign
            });
        }
        else
            throw new ArgumentException(UiText.StringTable.GetString815());
    }

    /// <summary>
    /// Projects the outline into a frame perpendicular to the normal with the first point as
    /// origin; because Y is normal × X, the area is positive when the outline runs counterclockwise
    /// seen from the normal's side.
    /// </summary>
    internal static double ComputeSignedArea(AdvancePlateContour contour,
        Vector3d normal)
    {
        var origin = contour.Points[0];
        var axisX = normal.GetPerpendicularVector().GetNormal();
        var axisY = normal.CrossProduct(axisX).GetNormal();
        return SectionArea.ComputeArea(contour.Points.Select((point, index) =>
            new SectionArea.BulgeVertex((point - origin).DotProduct(axisX),
                (point - origin).DotProduct(axisY), contour.Bulges[index])).ToArray());
    }

    /// <summary>
    /// Reversed segment i runs from old point n-1-i to old point n-2-i, which is old segment n-2-i
    /// walked backwards, hence its negated bulge; adding n keeps the index non-negative. For n = 3
    /// the bulges come from old segments 1, 0 and 2.
    /// </summary>
    internal static AdvancePlateContour ReverseContour(
        AdvancePlateContour contour)
    {
        var n = contour.Points.Length;
        return new AdvancePlateContour
        {
            Points = contour.Points.Reverse().ToArray(),
            Bulges = Enumerable.Range(0, n).Select(index =>
                -contour.Bulges[(n - 2 - index + n) % n]).ToArray()
        };
    }

    internal static AdvancePlateContour[] ExtractContours(Region region,
        Vector3d normal)
    {
        using var pieces = new DBObjectCollection();
        region.Explode(pieces);
        try
        {
            var segments = new List<ContourSegment>();
            foreach (var piece in pieces)
            {
                if (piece is not Curve curve)
                    throw new ArgumentException(UiText.StringTable.GetString816());
                AddSegments(curve, normal, segments);
            }

            var contours = new List<AdvancePlateContour>();
            // Each pass builds one loop from any remaining segment, appending a segment that
            // touches the current end within 1e-3 until the end meets the loop's start. An end
            // with no partner raises ArgumentException.
            while (segments.Count > 0)
            {
                var ordered = new List<ContourSegment> { segments[0] };
                segments.RemoveAt(0);
                while (ordered.Last().End.DistanceTo(ordered[0].Start) > 1e-3)
                {
                    var index = segments.FindIndex(segment => segment.Start.DistanceTo(ordered.Last().End) < 1e-3 ||
                        segment.End.DistanceTo(ordered.Last().End) < 1e-3);
                    if (index < 0)
                        throw new ArgumentException(UiText.StringTable.GetString817());
                    var next = segments[index];
                    segments.RemoveAt(index);
                    // A segment joined at its End is flipped, with its bulge negated, so the chain
                    // keeps one direction.
                    if (next.End.DistanceTo(ordered.Last().End) < 1e-3)
                        next = new ContourSegment
                        {
                            Start = next.End,
                            End = next.Start,
                            Bulge = -next.Bulge
                        };
                    ordered.Add(next);
                }

                contours.Add(new AdvancePlateContour
                {
                    Points = ordered.Select(segment => segment.Start).ToArray(),
                    Bulges = ordered.Select(segment => segment.Bulge).ToArray()
                });
            }

            // The loop with the largest absolute area is made positive and every other loop
            // negative, marking them as openings in it.
            contours = contours.OrderByDescending(contour => Math.Abs(ComputeSignedArea(contour, normal))).ToList();
            for (var i = 0; i < contours.Count; i++)
                if (ComputeSignedArea(contours[i], normal) > 0 != (i == 0))
                    contours[i] = ReverseContour(contours[i]);
            return contours.ToArray();
        }
        finally
        {
            foreach (DBObject piece in pieces)
                piece.Dispose();
        }
    }

    /// <summary>
    ///     Detects a solid that is a flat plate of constant thickness and fills
    ///     in its contours, normal and thickness.
    /// </summary>
    public static bool Recognise(Solid3d solid, AdvanceConversionRequest request)
    {
        // Any exception from the boundary representation, the section or the chaining makes the
        // method return false.
        try
        {
            // Axes pair a point on a planar face with its unit normal; faces whose normals are
            // parallel or opposite (|dot| above 0.99999999) share one axis.
            var axes = new List<Tuple<Point3d, Vector3d>>();
            var vertices = new List<Point3d>();
            using (var brep = new Brep(solid))
            {
                using (var vertexEnumerator = brep.Vertices.GetEnumerator())
                {
                    while (vertexEnumerator.MoveNext())
                        using (var vertex = vertexEnumerator.Current)
                            vertices.Add(vertex.Point);
                }

                using (var faceEnumerator = brep.Faces.GetEnumerator())
                {
                    while (faceEnumerator.MoveNext())
                        using (var face = faceEnumerator.Current)
                        {
                            var plane = GetPlane(face);
                            try
                            {
                                if (plane is not null &&
                                    !axes.Any(axis => Math.Abs(axis.Item2.DotProduct(plane.Normal)) >
                                        0.99999999))
                                    axes.Add(Tuple.Create(plane.PointOnPlane, plane.Normal.GetNormal()));
                            }
                            finally
                            {
                                plane?.Dispose();
                            }
                        }
                }
            }

            // The winning axis has the smallest extent that still yields a plausible section with
            // outlines; that extent becomes the thickness.
            var best = double.MaxValue;
            AdvancePlateContour[] bestContours = null;
            var bestNormal = Vector3d.ZAxis;
            foreach (var axis in axes)
            {
                var n = axis.Item2;
                var min = vertices.Min(vertex => (vertex - axis.Item1).DotProduct(n));
                var max = vertices.Max(vertex => (vertex - axis.Item1).DotProduct(n));
                var thickness = max - min;
                if (thickness < 1e-3 || thickness >= best)
                    continue;
                // The cut lies halfway between the extreme vertices, so its outlines lie in the
                // plate's middle plane, which is why the first outline serves as PlateMiddle.
                using var probe = new Plane(axis.Item1 + n * ((min + max) / 2), n);
                using var region = solid.GetSection(probe);
                // Rejects axes along which area times thickness does not match the solid's volume.
                if (region is null || !SectionArea.IsPlausibleSection(region.Area, thickness,
                        solid.MassProperties.Volume))
                    continue;
                var contours = ExtractContours(region, n);
                if (contours.Length == 0)
                    continue;
                best = thickness;
                bestContours = contours;
                bestNormal = n;
            }

            if (bestContours is null)
                return false;
            request.PlateContours = bestContours;
            request.PlateMiddle = bestContours[0].Points;
            request.PlateNormal = bestNormal;
            request.Thickness = best;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
