/*
 * Recognises a straight prismatic member in an AutoCAD solid and returns its section kind, sizes,
 * axis end points, up direction and end-face normals, or null when it cannot. Recognise walks the
 * B-rep once to collect candidate axis directions from line and arc edges, weighted by length or
 * radius, and the planar faces with their normals. It then tries up to eight ranked axes. For each
 * axis, ReadCrossSection slices the solid through the centroid, turns the section curves into 2D
 * contours in a side/up frame, and hands them to ProfileFitter. The outermost planar faces
 * crossing the axis fix the ends, and two more slices plus a volume comparison must agree before a
 * definition is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Brep = Autodesk.AutoCAD.BoundaryRepresentation.Brep;
using Edge = Autodesk.AutoCAD.BoundaryRepresentation.Edge;
using Face = Autodesk.AutoCAD.BoundaryRepresentation.Face;
using Vertex = Autodesk.AutoCAD.BoundaryRepresentation.Vertex;
using Surface = Autodesk.AutoCAD.Geometry.Surface;
using ProfileFitter = Stairs.ProfileFitter;

namespace SelleTra
{
    /// <summary>
    /// Plain result record filled by Recognise: Kind and sizes come from the fitted section, Start
    /// and End lie on the axis at the outermost end planes, and Recognise leaves ProfileName unset.
    /// </summary>
    public sealed class AdvanceBeamDefinition
    {
        public string Kind;
        public string ProfileName;
        public double Width;
        public double Height;
        public double Wall;
        public Point3d Start;
        public Point3d End;
        public Vector3d Up;
        public Vector3d StartNormal;
        public Vector3d EndNormal;

        /// <summary>
        /// Builds a short label from Kind and the sizes, each written with at most two decimals;
        /// e.g. Kind "Channel", Width 150 gives "Channel 150" with Wall 0 and "Channel 150x7.5"
        /// with Wall 7.5.
        /// </summary>
        public string Description
        {
            get
            {
                if (Kind == "CHS")
                {
                    // Width and Height within 0.001 count as equal; otherwise the larger size is
                    // printed first whatever the field order, so Width 50, Height 100 gives "Rect
                    // HSS 100x50".
                    return Math.Abs(Width - Height) < 0.001
                        ? "Sq HSS " + Width.ToString("0.##")
                        : "Rect HSS " + Math.Max(Width, Height).ToString("0.##") + "x" + Math.Min(Width, Height).ToString("0.##");
                }

                if (Kind == "Angle" || Kind == "Channel")
                {
                    return Kind + " " + Width.ToString("0.##") + (Wall > 0 ? "x" + Wall.ToString("0.##") : "");
                }

                // All remaining kinds print WidthxHeight plus the wall when it is positive, and
                // only a Pipe with equal sides takes the "Circle HSS" label instead of its Kind.
                return (Kind == "Pipe" && Math.Abs(Width - Height) < 0.001 ? "Circle HSS" : Kind) + " " +
                       Width.ToString("0.##") + "x" + Height.ToString("0.##") + (Wall > 0 ? "x" + Wall.ToString("0.##") : "");
            }
        }
    }

    public static class AdvanceBeamGeometry
    {
        /// <summary>
        /// Recognises a straight extruded member from a solid.  Candidate axes are
        /// collected from the B-rep edges, the section through the centroid is
        /// fitted, two further sections prove it stays the same along the member,
        /// and the volume must match the section area times the length between the
        /// end faces.
        /// </summary>
        public static AdvanceBeamDefinition Recognise(Solid3d solid, Vector3d? preferredAxis = null)
        {
            // Any exception from the B-rep, section or mass-property calls makes the method return
            // null instead of throwing.
            try
            {
                // Each entry in axes is one distinct direction with its accumulated weight, and
                // planes holds one sample per planar face.
                var axes = new List<Tuple<Vector3d, double>>();
                var planes = new List<FaceSample>();
                Point3d c;
                using (var brep = new Brep(solid))
                {
                    int edgeCount = 0;
                    foreach (Edge edge in brep.Edges)
                    {
                        using (edge)
                        using (Curve3d curve = edge.Curve)
                        using (Vertex v1 = edge.Vertex1)
                        using (Vertex v2 = edge.Vertex2)
                        {
                            // Solids with more than 1024 edges are given up on, which bounds the
                            // work.
                            if (++edgeCount > 1024) return null;
                            // Edge curves may come wrapped as ExternalCurve3d, and only the native
                            // curve underneath can be classified as a line or an arc by AddAxis.
                            ExternalCurve3d native = curve as ExternalCurve3d;
                            if (native != null)
                            {
                                using (Curve3d c3 = native.NativeCurve) AddAxis(c3, v1.Point, v2.Point, axes);
                            }
                            else AddAxis(curve, v1.Point, v2.Point, axes);
                        }
                    }
                    // Only planar faces are kept, and the normal is negated when the face is not
                    // oriented with its surface, so Normal follows the face direction.
                    foreach (Face face in brep.Faces)
                    {
                        using (face)
                        using (Surface surface = face.Surface)
                        {
                            var bounded = surface as ExternalBoundedSurface;
                            if (bounded != null)
                            {
                                if (!bounded.IsPlane) continue;
                                using (Surface baseSurface = bounded.BaseSurface)
                                {
                                    if (baseSurface is Plane p)
                                        planes.Add(new FaceSample { Point = p.PointOnPlane, Normal = p.Normal * (face.IsOrientToSurface ? 1 : -1) });
                                }
                            }
                            else if (surface is Plane p)
                                planes.Add(new FaceSample { Point = p.PointOnPlane, Normal = p.Normal * (face.IsOrientToSurface ? 1 : -1) });
                        }
                    }
                    // The centroid is the location of the first section cut for every candidate
                    // axis.
                    c = solid.MassProperties.Centroid;
                }
                // When a preferred axis is given, directions most nearly parallel to it, in either
                // sign, are tried first; ties, or every candidate when there is no preference, are
                // ordered by accumulated edge weight.
                foreach (var candidate in axes.OrderByDescending(e => preferredAxis.HasValue ? Math.Abs(e.Item1.DotProduct(preferredAxis.Value.GetNormal())) : 0)
                    .ThenByDescending(e => e.Item2).Take(8))
                {
                    Vector3d axis = candidate.Item1;
                    // The first cut passes no up vector, so ReadCrossSection picks one; later cuts
                    // reuse cut.Up so all sections share one 2D frame.
                    SectionCut cut = ReadCrossSection(solid, c, axis, null);
                    if (cut == null) continue;
                    // Planes nearly parallel to the axis are dropped; each remaining plane gives t
                    // = (P - C)·n / (axis·n), the signed distance along the axis from the section
                    // centre to where the axis meets it, e.g. a face with normal along the axis
                    // 500 ahead of the centre gives t = 500.
                    var endPlanes = planes.Where(e => Math.Abs(e.Normal.DotProduct(axis)) > 0.05)
                        .Select(e => Tuple.Create(e, (e.Point - cut.Centre).DotProduct(e.Normal) / axis.DotProduct(e.Normal)))
                        .OrderBy(e => e.Item2).ToList();
                    if (endPlanes.Count < 2) continue;
                    // The smallest and largest t pick the two end planes; e.g. t = -1200 and t =
                    // 800 give a length of 2000.
                    var start = endPlanes.First();
                    var end = endPlanes.Last();
                    double length = end.Item2 - start.Item2;
                    if (length < 0.01) continue;
                    Point3d p1 = cut.Centre + axis * start.Item2;
                    Point3d p2 = cut.Centre + axis * end.Item2;
                    bool consistent = true;
                    // Sections at 35% and 65% of the span must match the first and stay centred
                    // within 0.001 of the axis point, so tapered or offset members fail here.
                    foreach (double t in new[] { 0.35, 0.65 })
                    {
                        Point3d p = p1 + (p2 - p1) * t;
                        SectionCut s = ReadCrossSection(solid, p, axis, cut.Up);
                        if (s == null || !ProfileFitter.ShapesMatch(cut.Section, s.Section) || (s.Centre - p).Length > 0.001) { consistent = false; break; }
                    }
                    if (!consistent) continue;
                    // The final volume check rejects solids that are not the single
                    // extruded member expected here.
                    double area = cut.Section.Kind == "CHS"
                        ? cut.Section.Width * cut.Section.Height
                        : cut.Section.Kind == "Pipe"
                        ? cut.Section.Width * cut.Section.Height - (cut.Section.Width - 2 * cut.Section.Wall) * (cut.Section.Height - 2 * cut.Section.Wall)
                        : Math.PI * (cut.Section.Width * cut.Section.Width - Math.Pow(cut.Section.Width - 2 * cut.Section.Wall, 2)) / 4;
                    if (cut.Section.Kind == "Angle") area = Math.PI * cut.Section.Width * cut.Section.Width / 4;
                    // On a volume mismatch the next ranked axis is tried.
                    if (ProfileFitter.AreClose(area * length, solid.MassProperties.Volume))
                        return new AdvanceBeamDefinition
                        {
                            Kind = cut.Section.Kind, Width = cut.Section.Width, Height = cut.Section.Height, Wall = cut.Section.Wall,
                            Start = p1, End = p2, Up = cut.Up, StartNormal = start.Item1.Normal, EndNormal = end.Item1.Normal
                        };
                }
                // Reached when no candidate axis passes every check.
                return null;
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Point is a point on the face plane and Normal is the face-direction-corrected normal.
        /// </summary>
        private sealed class FaceSample { internal Point3d Point; internal Vector3d Normal; }
        /// <summary>
        /// Section is the fitted shape, Centre is the world-space middle of the section bounding
        /// box, and Up is the up vector of its 2D frame.
        /// </summary>
        private sealed class SectionCut { internal ProfileFitter.FittedShape Section; internal Point3d Centre; internal Vector3d Up; }

        /// <summary>
        /// Lines vote for their own direction, weighted by length, and circular arcs vote for their
        /// plane normal, weighted by radius with a minimum of 0.001, so round tubes still vote for
        /// their axis; other curve types are ignored.
        /// </summary>
        private static void AddAxis(Curve3d curve, Point3d startPoint, Point3d endPoint, List<Tuple<Vector3d, double>> axes)
        {
            Vector3d axis;
            double length;
            if (curve is LinearEntity3d)
            {
                // Lines shorter than 0.001 give no reliable direction and are skipped.
                axis = (endPoint - startPoint); length = axis.Length; if (length < 0.001) return; axis = axis.GetNormal();
            }
            else if (curve is CircularArc3d arc)
            {
                axis = arc.Normal.GetNormal(); length = Math.Max(0.001, arc.Radius);
            }
            else return;
            // Directions with |dot| > 0.999999 merge, keeping the first stored sign and summing
            // the weights; e.g. two opposite 3000-long edges become one entry weighted 6000.
            int index = axes.FindIndex(e => Math.Abs(e.Item1.DotProduct(axis)) > 0.999999);
            if (index >= 0) axes[index] = Tuple.Create(axes[index].Item1, axes[index].Item2 + length);
            else axes.Add(Tuple.Create(axis, length));
        }

        /// <summary>
        /// Slices the solid with the plane through loc normal to axis and accepts only sections of
        /// 1 to 32 curves that are all lines or all circles; anything else returns null.
        /// </summary>
        private static SectionCut ReadCrossSection(Solid3d solid, Point3d loc, Vector3d axis, Vector3d? preferredUp)
        {
            using (Plane plane = new Plane(loc, axis))
            using (Region sectionRegion = solid.GetSection(plane))
            {
                if (sectionRegion == null) return null;
                using (DBObjectCollection dbObjectCollection = new DBObjectCollection())
                {
                    sectionRegion.Explode(dbObjectCollection);
                    try
                    {
                        List<Curve> list = dbObjectCollection.Cast<DBObject>().OfType<Curve>().ToList<Curve>();
                        if (list.Count != dbObjectCollection.Count || list.Count == 0 || list.Count > 32) return null;
                        List<Line> lines = list.OfType<Line>().ToList();
                        // Without a preferred up, the longest straight section edge sets up, and a
                        // circle-only section falls back to any perpendicular of the axis.
                        Vector3d up = preferredUp ?? (lines.Count > 0
                            ? lines.OrderByDescending(e => e.Length).First().Delta.GetNormal()
                            : axis.GetPerpendicularVector().GetNormal());
                        // Up is projected into the cutting plane, and side = up × axis completes
                        // the frame, so ProfilePoint X is measured along side and Y along up, both
                        // from loc.
                        up = (up - axis * up.DotProduct(axis)).GetNormal();
                        Vector3d side = up.CrossProduct(axis).GetNormal();
                        Func<Point3d, ProfileFitter.ProfilePoint> toSection = e => new ProfileFitter.ProfilePoint((e - loc).DotProduct(side), (e - loc).DotProduct(up));
                        if (lines.Count == list.Count)
                        {
                            List<Tuple<Point3d, Point3d>> edges = lines.Select(e => Tuple.Create(e.StartPoint, e.EndPoint)).ToList<Tuple<Point3d, Point3d>>();
                            List<ProfileFitter.ProfilePoint[]> contours = new List<ProfileFitter.ProfilePoint[]>();
                            List<Point3d> allPoints = new List<Point3d>();
                            // Chains edges into closed loops: the chain starts from the first edge
                            // and repeatedly takes any edge with an endpoint within 0.001 of the
                            // chain end until it returns to its start; an open chain returns null.
                            while (edges.Count > 0)
                            {
                                List<Point3d> points = new List<Point3d> { edges[0].Item1, edges[0].Item2 };
                                edges.RemoveAt(0);
                                while (points.Last<Point3d>().DistanceTo(points[0]) > 0.001)
                                {
                                    int index = edges.FindIndex(e => e.Item1.DistanceTo(points.Last<Point3d>()) < 0.001 || e.Item2.DistanceTo(points.Last<Point3d>()) < 0.001);
                                    if (index < 0) return null;
                                    Tuple<Point3d, Point3d> tuple = edges[index];
                                    points.Add(tuple.Item1.DistanceTo(points.Last<Point3d>()) < 0.001 ? tuple.Item2 : tuple.Item1);
                                    edges.RemoveAt(index);
                                }
                                // The last point repeats the first once the loop closes, so it is
                                // dropped.
                                points.RemoveAt(points.Count - 1);
                                allPoints.AddRange(points);
                                contours.Add(points.Select(toSection).ToArray<ProfileFitter.ProfilePoint>());
                            }
                            ProfileFitter.FittedShape geometry = ProfileFitter.FitFromPolylines(contours, sectionRegion.Area);
                            if (geometry == null) return null;
                            // The centre is the middle of the bounding box of all loop vertices,
                            // not the area centroid; e.g. side range -50..50 and up range
                            // -100..100 leave the centre at loc.
                            double centreSide = (allPoints.Min(p => (p - loc).DotProduct(side)) + allPoints.Max(p => (p - loc).DotProduct(side))) / 2;
                            double centreUp = (allPoints.Min(p => (p - loc).DotProduct(up)) + allPoints.Max(p => (p - loc).DotProduct(up))) / 2;
                            return new SectionCut { Section = geometry, Centre = loc + side * centreSide + up * centreUp, Up = up };
                        }
                        if (list.All<Curve>(e => e is Circle))
                        {
                            List<Circle> circles = list.Cast<Circle>().ToList<Circle>();
                            ProfileFitter.FittedShape geometry = ProfileFitter.FitFromRadii(circles.Select(e => e.Radius).ToArray<double>(), circles.Select(e => toSection(e.Center)).ToArray<ProfileFitter.ProfilePoint>(), sectionRegion.Area);
                            if (geometry == null) return null;
                            // For circle-only sections the first circle's centre is taken as the
                            // section centre.
                            return new SectionCut { Section = geometry, Centre = circles[0].Center, Up = up };
                        }
                        return null;
                    }
                    finally
                    {
                        // The exploded curves are new objects, so they are disposed here on every
                        // return path.
                        foreach (object obj in dbObjectCollection) ((DBObject)obj).Dispose();
                    }
                }
            }
        }
    }
}
