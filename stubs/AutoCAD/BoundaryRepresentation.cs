// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.BoundaryRepresentation: only what the plug-in
// calls. Solids are not modelled (see DatabaseServices.Solids.cs), so the topology handed out is that of what the
// solid holds: the six planar faces, twelve straight edges and eight vertices of its box; for a region, one face
// bounded by the region's own pieces.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public sealed class Vertex : IDisposable
    {
        internal Vertex(Point3d point) { Point = point; }
        public Point3d Point { get; }
        public void Dispose() { }
    }

    public sealed class Edge : IDisposable
    {
        private readonly Curve3d curve;
        internal Edge(Curve3d curve, Point3d start, Point3d end) { this.curve = curve; Vertex1 = new Vertex(start); Vertex2 = new Vertex(end); }
        /// <summary>The edge's curve, wrapped as an external curve (as the host hands it out).</summary>
        public Curve3d Curve => new ExternalCurve3d(curve);
        public Vertex Vertex1 { get; }
        public Vertex Vertex2 { get; }
        public void Dispose() { }
    }

    public sealed class BoundaryLoop : IDisposable
    {
        internal BoundaryLoop(List<Edge> edges) { Edges = edges; }
        public IEnumerable<Edge> Edges { get; }
        public void Dispose() { }
    }

    public sealed class Face : IDisposable
    {
        private readonly Plane plane;
        internal Face(Plane plane, List<Edge> edges) { this.plane = plane; Loops = new[] { new BoundaryLoop(edges) }; }
        public IEnumerable<BoundaryLoop> Loops { get; }
        /// <summary>The face's plane (normal pointing out of the solid), as a bounded external surface.</summary>
        public Autodesk.AutoCAD.Geometry.Surface Surface => new ExternalBoundedSurface(new Plane(plane.PointOnPlane, plane.Normal));
        /// <summary>
        /// IsOrientToSurface is fixed at true in this stub, where each face's plane is built with
        /// its normal already pointing out of the solid. In AutoCAD it reports whether the face's
        /// normal agrees with its surface's normal, and it can be false.
        /// </summary>
        public bool IsOrientToSurface => true;
        public void Dispose() { }
    }

    public sealed class BrepFaceEnumerator : IDisposable
    {
        private readonly IList<Face> faces; private int index = -1;
        internal BrepFaceEnumerator(IList<Face> faces) { this.faces = faces; }
        public Face Current => faces[index];
        public bool MoveNext() => ++index < faces.Count;
        public void Dispose() { }
    }

    public sealed class BrepFaceCollection
    {
        private readonly IList<Face> faces;
        internal BrepFaceCollection(IList<Face> faces) { this.faces = faces; }
        public BrepFaceEnumerator GetEnumerator() => new BrepFaceEnumerator(faces);
    }

    public sealed class Brep : IDisposable
    {
        private readonly List<Face> faces = new List<Face>();
        private readonly List<Edge> edges = new List<Edge>();
        private readonly List<Vertex> vertices = new List<Vertex>();

        public Brep(Entity entity)
        {
            if (entity is Solid3d solid)
            {
                if (solid.IsEmpty) return;
                var c = BoxMath.Corners(solid.GeometricExtents);
                foreach (var p in c) vertices.Add(new Vertex(p));
                var byPair = new Dictionary<(int, int), Edge>();
                foreach (var e in BoxMath.Edges)
                {
                    var edge = new Edge(new LineSegment3d(c[e[0]], c[e[1]]), c[e[0]], c[e[1]]);
                    edges.Add(edge); byPair[(e[0], e[1])] = edge; byPair[(e[1], e[0])] = edge;
                }
                foreach (var f in BoxMath.Faces)
                {
                    var n = BoxMath.FaceNormal(c, f);
                    if (n.IsZeroLength()) continue; // a flat box has no face of that side
                    faces.Add(new Face(new Plane(c[f[0]], n.GetNormal()), Enumerable.Range(0, 4).Select(i => byPair[(f[i], f[(i + 1) % 4])]).ToList()));
                }
            }
            else if (entity is Region region)
            {
                var loop = new List<Edge>();
                foreach (var seg in region.Segments())
                {
                    Curve3d curve = seg is ArcSeg a
                        ? (Curve3d)new CircularArc3d(a.C, a.Sweep >= 0 ? a.N : -a.N, a.At(0) - a.C, a.R, 0, Math.Abs(a.Sweep))
                        : new LineSegment3d(seg.Start, seg.End);
                    var edge = new Edge(curve, seg.Start, seg.End);
                    loop.Add(edge); edges.Add(edge);
                    if (!vertices.Any(v => v.Point.IsEqualTo(seg.Start))) vertices.Add(new Vertex(seg.Start));
                }
                if (loop.Count > 0) faces.Add(new Face(new Plane(loop[0].Vertex1.Point, region.Normal), loop));
            }
            else throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable);
        }

        public BrepFaceCollection Faces => new BrepFaceCollection(faces);
        public IEnumerable<Edge> Edges => edges;
        public IEnumerable<Vertex> Vertices => vertices;
        /// <summary>
        /// Dispose does nothing in this stub. In AutoCAD the boundary-representation objects wrap
        /// native data that Dispose releases.
        /// </summary>
        public void Dispose() { }
    }
}
