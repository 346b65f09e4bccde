/*
 * Maps distances along an open lightweight polyline to world points and unit tangents. The
 * constructor copies each vertex's 2D position and bulge into a BulgePath, and also keeps the
 * polyline's plane-to-world matrix and its elevation. PointAt and TangentAt ask that path for a
 * result in the polyline's own plane and then transform it into world space. ComputeArcLength is
 * separate: it reads the polyline again and does not use the stored path.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace App.FieldReset
{
    /// <summary>Stationed points and tangents along an open polyline centreline.</summary>
    internal sealed class PolylineTrack
    {
        private readonly BulgePath path; private readonly Matrix3d frame; private readonly double elevation;
        internal double Length { get { return path.Length; } }
        internal PolylineTrack(Polyline p)
        {
            // A closed polyline is rejected before anything is built, so every track has distinct
            // start and end stations.
            if (p.Closed) throw new System.ArgumentException("Centreline 2 cannot be closed.");
            path = new BulgePath(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Range(0, p.NumberOfVertices),
                delegate(int i) { var q = p.GetPoint2dAt(i); return new BulgePath.BulgeVertex(q.X, q.Y, p.GetBulgeAt(i)); })));
            frame = Matrix3d.PlaneToWorld(p.Normal); elevation = p.Elevation;
        }
        /// <summary>
        /// Returns the curve length from vertex 0 to vertex i by adding up segments 0 to i-1. A
        /// straight segment adds its chord. An arc adds radius d(1+b²)/(4b) times its sweep angle
        /// 4·atan(b). For example, chord 2 with bulge 1 gives radius 1 and sweep π, so the segment
        /// adds π.
        /// </summary>
        internal double ComputeArcLength(int i, Polyline p)
        {
            double total = 0;
            for (int j = 0; j < i; j++)
            {
                Point2d a = p.GetPoint2dAt(j), b = p.GetPoint2dAt(j + 1);
                double d = a.GetDistanceTo(b), bulge = System.Math.Abs(p.GetBulgeAt(j));
                // A bulge below 1e-10 is treated as straight so the radius formula never divides
                // by zero.
                total += bulge < 1e-10 ? d :
                    d * (1 + bulge * bulge) / (4 * bulge) * System.Math.Abs(4 * System.Math.Atan(bulge));
            }
            return total;
        }
        internal Point3d PointAt(double station)
        {
            var q = path.PointAt(station);
            // The elevation is supplied as z before the transform, so the point lands on the
            // polyline's plane in world space.
            return new Point3d(q.X, q.Y, elevation).TransformBy(frame);
        }
        internal Vector3d TangentAt(double station)
        {
            var q = path.TangentAt(station);
            // z is 0 because this is a direction and must not pick up the elevation. The result is
            // normalised after the transform.
            var n = new Vector3d(q.X, q.Y, 0).TransformBy(frame);
            return n.GetNormal();
        }
    }
}
