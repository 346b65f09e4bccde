// Stand-in for the Advance Steel API, namespace Autodesk.AdvanceSteel.Geometry (points, vectors, planes,
// matrices, 3d polylines): only what 003_SolmeMex/src/Bridge.cs calls. Plain values; the maths is done in
// AutoCAD's geometry types (stubs/AutoCAD).
using System;
using System.Collections.Generic;
using System.Linq;
using AG = Autodesk.AutoCAD.Geometry;

namespace Autodesk.AdvanceSteel.Geometry
{
    public struct Point3d
    {
        public double x, y, z;
        public Point3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        internal AG.Point3d Acad => new AG.Point3d(x, y, z);
    }

    public struct Vector3d
    {
        public double x, y, z;
        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        internal AG.Vector3d Acad => new AG.Vector3d(x, y, z);
    }

    public sealed class Plane
    {
        public Plane(Point3d origin, Vector3d normal) { Origin = origin.Acad; Normal = normal.Acad.GetNormal(); }
        internal AG.Point3d Origin { get; }
        internal AG.Vector3d Normal { get; }
    }

    /// <summary>A transformation; a new one is the identity.</summary>
    public sealed class Matrix3d
    {
        internal AG.Matrix3d Acad { get; private set; } = AG.Matrix3d.Identity;

        public Matrix3d SetToTranslation(Vector3d offset)
        {
            Acad = AG.Matrix3d.Displacement(offset.Acad);
            return this;
        }
    }

    /// <summary>A closed or open outline of vertices with a bulge after each (0 straight, tan(angle/4) for an arc).</summary>
    public sealed class Polyline3d : IDisposable
    {
        private Polyline3d(List<AG.Point3d> vertices, List<double> bulges)
        {
            Vertices = vertices; Bulges = bulges;
        }

        internal IReadOnlyList<AG.Point3d> Vertices { get; }
        internal IReadOnlyList<double> Bulges { get; }

        /// <summary>Vertices closer than the tolerance to the one before (and a closing repeat of the first) are merged.</summary>
        public static Polyline3d CreateFromVerticesAndBulges(Point3d[] vertices, double[] bulges, Vector3d normal, bool closed, double tolerance)
        {
            var points = new List<AG.Point3d>(); var b = new List<double>();
            for (int i = 0; i < vertices.Length; i++)
            {
                var p = vertices[i].Acad;
                if (points.Count > 0 && points[points.Count - 1].DistanceTo(p) <= tolerance) continue;
                points.Add(p); b.Add(bulges != null && i < bulges.Length ? bulges[i] : 0);
            }
            if (closed && points.Count > 1 && points[0].DistanceTo(points[points.Count - 1]) <= tolerance) { points.RemoveAt(points.Count - 1); b.RemoveAt(b.Count - 1); }
            if (points.Count < (closed ? 3 : 2)) throw new ArgumentException("A polyline needs distinct vertices.");
            return new Polyline3d(points, b);
        }

        public void Dispose() { }
    }
}
