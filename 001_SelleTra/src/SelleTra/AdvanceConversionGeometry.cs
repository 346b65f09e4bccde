/*
 * Turns AutoCAD entities into data for conversion. AdvanceConversionRequest carries a conversion's
 * inputs and outputs. Plate reads a solid's boundary representation, hands each closed
 * straight-edged face loop with all solid vertices to PlateFitter.FitPlate, and writes the
 * thinnest fit into the request. Solids flattens a solid or nested block references into cloned
 * Solid3d objects through the recursive Collect. SameGeometry compares source and output solids by
 * volume and by intersection volume, and Fingerprint turns extents and volume into a text key.
 * Plate returns false rather than throwing, while Solids rethrows after disposing its partial
 * clones.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Stairs;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BrepEdge = Autodesk.AutoCAD.BoundaryRepresentation.Edge;
using BrepFace = Autodesk.AutoCAD.BoundaryRepresentation.Face;
using BrepVertex = Autodesk.AutoCAD.BoundaryRepresentation.Vertex;

namespace SelleTra
{
    /// <summary>
    /// Fields describing one conversion; Plate writes only PlateMiddle, PlateNormal and Thickness
    /// and leaves the other fields as the caller set them.
    /// </summary>
    public sealed class AdvanceConversionRequest
    {
        public string SourceHandle, SourceKey, Category, Target, Layer, BlockName;
        public AdvanceFoldDefinition Folded;
        public AdvancePlateContour[] PlateContours;
        public Point3d[] PlateMiddle;
        public Vector3d PlateNormal;
        public Point3d SpecialOrigin;
        public double Thickness;
        public AdvanceBeamDefinition Beam;
        public bool PreferBeam;
    }

    public static class AdvanceConversionGeometry
    {
        /// <summary>
        /// Distance in drawing units under which two edge endpoints count as one point while
        /// chaining a loop.
        /// </summary>
        private const double Tolerance = 0.001;

        static PlateFitter.Vector3D ToVector3D(Point3d d) => new PlateFitter.Vector3D(d.X, d.Y, d.Z);

        /// Reads each single-loop, straight-edged face as a candidate
        /// extrusion profile. The thinnest valid candidate sets the plate's
        /// middle surface, normal and thickness; any failure declines
        /// instead of approximating.
        public static bool Plate(Solid3d solid, AdvanceConversionRequest request)
        {
            try
            {
                List<PlateFitter.PlateResult> candidates = new List<PlateFitter.PlateResult>();
                using (Brep brep = new Brep(solid))
                {
                    List<PlateFitter.Vector3D> vertices = new List<PlateFitter.Vector3D>();
                    foreach (BrepVertex vertex in brep.Vertices)
                    {
                        using (vertex)
                        {
                            vertices.Add(ToVector3D(vertex.Point));
                            // The solid's vertex count is capped, so the 257th vertex makes the
                            // method decline before any face is examined.
                            if (vertices.Count > 256) return false;
                        }
                    }
                    foreach (BrepFace face in brep.Faces)
                    {
                        using (face)
                        {
                            // Loops are put in a list so the finally block can dispose each one,
                            // also on the continue paths; faces with holes or without a loop are
                            // skipped.
                            List<BoundaryLoop> loops = face.Loops.Cast<BoundaryLoop>()
                                .ToList();
                            try
                            {
                                if (loops.Count != 1) continue;
                                List<Tuple<Point3d, Point3d>> edges =
                                    new List<Tuple<Point3d, Point3d>>();
                                bool straight = true;
                                foreach (BrepEdge edge in loops[0].Edges)
                                {
                                    using (edge)
                                    using (Curve3d curve = edge.Curve)
                                    using (BrepVertex start = edge.Vertex1)
                                    using (BrepVertex end = edge.Vertex2)
                                    {
                                        // An ExternalCurve3d wraps a native curve, and the edge
                                        // counts as straight only if that inner curve is linear;
                                        // one curved edge clears straight for the whole face.
                                        if (curve is ExternalCurve3d external)
                                            using (Curve3d native = external.NativeCurve)
                                                straight &= native is LinearEntity3d;
                                        else straight &= curve is LinearEntity3d;
                                        // Vertex1 and Vertex2 need not follow the loop direction,
                                        // which is why the chaining below matches either end of an
                                        // edge.
                                        edges.Add(Tuple.Create(start.Point, end.Point));
                                    }
                                }
                                if (!straight || edges.Count < 3) continue;
                                // Orders the edges into a polygon: start from the first edge, then
                                // repeatedly take any remaining edge that touches the last point
                                // and append its far end; edges (A,B),(C,B),(C,D),(A,D) give
                                // A,B,C,D,A.
                                List<Point3d> chain = new List<Point3d>
                                {
                                    edges[0].Item1, edges[0].Item2
                                };
                                edges.RemoveAt(0);
                                while (edges.Count > 0)
                                {
                                    int index = edges.FindIndex(pair => pair.Item1
                                        .DistanceTo(chain.Last()) < Tolerance
                                        || pair.Item2
                                            .DistanceTo(chain.Last()) < Tolerance);
                                    // A gap stops the chaining, and the leftover edges then reject
                                    // the face.
                                    if (index < 0) break;
                                    Tuple<Point3d, Point3d> next = edges[index];
                                    chain.Add(next.Item1.DistanceTo(chain.Last())
                                        < Tolerance ? next.Item2
                                            : next.Item1);
                                    edges.RemoveAt(index);
                                }
                                // A face is kept only if every edge was used and the chain returns
                                // to its start; the closing duplicate is then dropped, so the
                                // example above becomes A,B,C,D.
                                if (edges.Count > 0 || chain[0].DistanceTo(chain.Last())
                                    > Tolerance) continue;
                                chain.RemoveAt(chain.Count - 1);
                                // A null result means the fitter rejected this face as a profile.
                                PlateFitter.PlateResult candidate = PlateFitter.FitPlate(
                                    chain.Select(point => new PlateFitter.Vector3D(point.X, point.Y, point.Z))
                                        .ToList(),
                                    vertices, solid.MassProperties.Volume);
                                if (candidate != null) candidates.Add(candidate);
                            }
                            finally
                            {
                                foreach (BoundaryLoop loop in loops) loop.Dispose();
                            }
                        }
                    }
                }
                // The smallest thickness among all accepted faces wins, and ties keep the earlier
                // face because OrderBy is stable.
                PlateFitter.PlateResult best = candidates.OrderBy(item => item.Thickness).FirstOrDefault();
                if (best == null) return false;
                // The request is written only once a candidate exists, so a declined plate leaves
                // the request as it was.
                request.PlateMiddle = best.Middle.Select(item => new Point3d(item.X, item.Y, item.Z))
                    .ToArray();
                request.PlateNormal = new Vector3d(best.Normal.X, best.Normal.Y, best.Normal.Z);
                request.Thickness = best.Thickness;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// Key built from the entity's extents and, for solids, its volume.
        public static string Fingerprint(Entity e)
        {
            Extents3d extents = e.GeometricExtents;
            Solid3d solid = e as Solid3d;
            // Seven numbers: the minimum corner, the maximum corner, then the volume, or 0 for
            // non-solids, each formatted with the invariant culture so the key does not vary with
            // the current culture.
            double[] values = { extents.MinPoint.X, extents.MinPoint.Y, extents.MinPoint.Z,
                           extents.MaxPoint.X, extents.MaxPoint.Y, extents.MaxPoint.Z,
                           solid == null ? 0 : solid.MassProperties.Volume };
            return String.Join(UiText.StringTable.GetString725(), values.Select(value => value.ToString(
                UiText.StringTable.GetCachedString707(), CultureInfo.InvariantCulture)));
        }

        /// Collects clones of the source's solids, exploding block
        /// references recursively. The caller owns the non-database clones
        /// and must dispose each one.
        public static List<Solid3d> Solids(Entity source)
        {
            List<Solid3d> Result = new List<Solid3d>();
            try
            {
                // On any failure, including the empty result, the clones gathered so far are
                // disposed before the exception propagates, so the caller never holds part of a
                // result.
                Collect(source, Result, 0);
                if (Result.Count == 0) throw new ArgumentException(
                    UiText.StringTable.GetString726());
                return Result;
            }
            catch
            {
                foreach (Solid3d Disposable in Result) Disposable.Dispose();
                throw;
            }
        }

        static void Collect(Entity Node, List<Solid3d> Solids, int Depth)
        {
            // Checked on entry, so a call made while 1000 solids are held still adds one, and the
            // next call throws; nesting deeper than 20 levels also aborts the whole collection.
            if (Depth > 20 || Solids.Count > 1000)
                throw new ArgumentException(
                    UiText.StringTable.GetString727());
            // The solid is cloned so the source stays untouched, and the clone is owned by the
            // list.
            if (Node is Solid3d Tube) { Solids.Add((Solid3d)Tube.Clone()); return; }
            // An entity that is neither a solid nor a block reference fails the whole collection
            // instead of being skipped.
            if (!(Node is BlockReference)) throw new ArgumentException(
                UiText.StringTable.GetString728());
            using (DBObjectCollection Exploded = new DBObjectCollection())
            {
                // Explode yields new objects; each is disposed in the finally block after its
                // solids were cloned, so the recursion keeps only clones.
                Node.Explode(Exploded);
                try
                {
                    foreach (DBObject Item in Exploded)
                    {
                        Entity Child = Item as Entity;
                        if (Child == null) throw new ArgumentException(
                            UiText.StringTable.GetString729());
                        Collect(Child, Solids, Depth + 1);
                    }
                }
                finally
                {
                    foreach (DBObject Item in Exploded) Item.Dispose();
                }
            }
        }

        /// Checks that the output solids have the source's total volume
        /// within tolerance and that their intersections with the source
        /// add up to that same volume.
        public static bool SameGeometry(IList<Solid3d> source,
            IList<Solid3d> output)
        {
            double Volume = source.Sum(W => W.MassProperties.Volume),
                Candidate = output.Sum(W => W.MassProperties.Volume);
            // The allowance is 0.01 or one millionth of the source volume, whichever is larger; a
            // volume of 50000 gives 0.05.
            double Allowance = Math.Max(0.01, Volume * 1e-06);
            if (Math.Abs(Volume - Candidate) > Allowance) return false;
            double Common = 0;
            // Each interfering pair is intersected on clones, because BooleanOperation changes the
            // solids it is given.
            foreach (Solid3d Original in source) foreach (Solid3d Produced in output)
                if (Original.CheckInterference(Produced))
                    using (Solid3d Left = (Solid3d)Original.Clone())
                    using (Solid3d Right = (Solid3d)Produced.Clone())
                    {
                        Left.BooleanOperation(BooleanOperationType.BoolIntersect,
                            Right);
                        Common += Left.MassProperties.Volume;
                    }
            // An output with the right total volume but shifted away from the source shares less
            // common volume and fails here.
            return Math.Abs(Common - Volume) <= Allowance;
        }
    }
}
