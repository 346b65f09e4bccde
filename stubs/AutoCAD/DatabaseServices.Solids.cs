// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.DatabaseServices (Solid3d, Region, surfaces,
// sweep/loft/revolve options): only what the plug-in calls.
// Solids, regions and surfaces are NOT modelled. They keep what they were built from and answer from it:
// a solid is held as the box of its input (extents), with a volume worked out from the input (box sides,
// region area × extrusion height, Pappus for revolutions, mean section area × path for lofts and sweeps);
// booleans and slices combine those boxes (union, overlap, cut by the plane) and reduce the volume by at most
// the boxes' overlap. A section is the plane's cut through the box. A region keeps its boundary curves
// (subtracted regions as holes).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Solid3d keeps only a box and a volume: each Create method derives both from its inputs
    /// through the BoxMath helpers, and BooleanOperation, Slice and TransformBy then rework them.
    /// Region keeps its loop curves and a list of hole regions, and Surface keeps clones of its
    /// inputs. A boolean on a solid or a region empties its argument, so that argument cannot be
    /// reused after the call.
    /// </summary>
    public enum BooleanOperationType { BoolUnite = 0, BoolIntersect = 1, BoolSubtract = 2 }
    /// <summary>
    /// Only one of AutoCAD's alignment options exists here.
    /// </summary>
    public enum SweepOptionsAlignOption { AlignSweepEntityToPath = 1 }

    public class SweepOptions
    {
        public SweepOptionsAlignOption Align { get; internal set; }
        public bool Bank { get; internal set; }
        public Point3d BasePoint { get; internal set; }
    }

    public class SweepOptionsBuilder
    {
        public SweepOptionsBuilder() { }
        public SweepOptionsAlignOption Align { get; set; }
        public bool Bank { get; set; }
        public Point3d BasePoint { get; set; }
        public SweepOptions ToSweepOptions() => new SweepOptions { Align = Align, Bank = Bank, BasePoint = BasePoint };
    }

    public class LoftOptions
    {
        public bool Ruled { get; internal set; }
        public bool Closed { get; internal set; }
        public bool NoTwist { get; internal set; }
        public bool AlignDirection { get; internal set; }
        public bool ArcLengthParam { get; internal set; }
        public bool Simplify { get; internal set; }
    }

    public class LoftOptionsBuilder
    {
        public LoftOptionsBuilder(LoftOptions options)
        {
            Ruled = options.Ruled; Closed = options.Closed; NoTwist = options.NoTwist;
            AlignDirection = options.AlignDirection; ArcLengthParam = options.ArcLengthParam; Simplify = options.Simplify;
        }
        public bool Ruled { get; set; }
        public bool Closed { get; set; }
        public bool NoTwist { get; set; }
        public bool AlignDirection { get; set; } = true;
        public bool ArcLengthParam { get; set; }
        public bool Simplify { get; set; } = true;
        public LoftOptions ToLoftOptions() => new LoftOptions { Ruled = Ruled, Closed = Closed, NoTwist = NoTwist, AlignDirection = AlignDirection, ArcLengthParam = ArcLengthParam, Simplify = Simplify };
    }

    /// <summary>
    /// Empty in the stub and ignored by CreateRevolvedSolid, unlike AutoCAD's class, which carries
    /// settings such as draft and twist angles for the revolve.
    /// </summary>
    public class RevolveOptions { }

    public class Solid3dMassProperties
    {
        internal Solid3dMassProperties(double volume, Point3d centroid, Vector3d principalMoments, Extents3d extents)
        { Volume = volume; Centroid = centroid; PrincipalMoments = principalMoments; Extents = extents; }
        public double Volume { get; }
        public Point3d Centroid { get; }
        public Vector3d PrincipalMoments { get; }
        public Extents3d Extents { get; }
    }

    internal static class BoxMath
    {
        public static bool Empty(Extents3d e) => e.MinPoint.X > e.MaxPoint.X;
        public static double Volume(Extents3d e) => Empty(e) ? 0 : (e.MaxPoint.X - e.MinPoint.X) * (e.MaxPoint.Y - e.MinPoint.Y) * (e.MaxPoint.Z - e.MinPoint.Z);
        public static Point3d Centre(Extents3d e) => e.MinPoint + (e.MaxPoint - e.MinPoint) / 2;

        public static Extents3d Overlap(Extents3d a, Extents3d b)
        {
            if (Empty(a) || Empty(b)) return new Extents3d();
            var lo = new Point3d(Math.Max(a.MinPoint.X, b.MinPoint.X), Math.Max(a.MinPoint.Y, b.MinPoint.Y), Math.Max(a.MinPoint.Z, b.MinPoint.Z));
            var hi = new Point3d(Math.Min(a.MaxPoint.X, b.MaxPoint.X), Math.Min(a.MaxPoint.Y, b.MaxPoint.Y), Math.Min(a.MaxPoint.Z, b.MaxPoint.Z));
            return lo.X <= hi.X && lo.Y <= hi.Y && lo.Z <= hi.Z ? new Extents3d(lo, hi) : new Extents3d();
        }

        public static Point3d[] Corners(Extents3d e)
        {
            Point3d a = e.MinPoint, b = e.MaxPoint;
            return new[] { new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                           new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z) };
        }

        public static readonly int[][] Edges = { new[] { 0, 1 }, new[] { 1, 2 }, new[] { 2, 3 }, new[] { 3, 0 }, new[] { 4, 5 }, new[] { 5, 6 }, new[] { 6, 7 }, new[] { 7, 4 }, new[] { 0, 4 }, new[] { 1, 5 }, new[] { 2, 6 }, new[] { 3, 7 } };
        public static readonly int[][] Faces = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };

        /// <summary>A face's outward normal (each face is wound to point out), not normalised: zero for a flat box's missing side.</summary>
        public static Vector3d FaceNormal(Point3d[] corners, int[] face) => (corners[face[1]] - corners[face[0]]).CrossProduct(corners[face[3]] - corners[face[0]]);

        // Points of the box on the side of the plane its normal points to, with the cuts of its edges.
        public static List<Point3d> Clip(Extents3d e, Plane plane, bool keepOnPlaneOnly)
        {
            var c = Corners(e); var result = new List<Point3d>();
            if (!keepOnPlaneOnly) result.AddRange(c.Where(p => plane.SignedDistanceTo(p) >= 0));
            foreach (var edge in Edges)
            {
                double da = plane.SignedDistanceTo(c[edge[0]]), db = plane.SignedDistanceTo(c[edge[1]]);
                if (da * db < 0 || (keepOnPlaneOnly && Math.Abs(da) < 1e-12)) result.Add(c[edge[0]] + (c[edge[1]] - c[edge[0]]) * (da / (da - db)));
            }
            return result;
        }

        public static Extents3d Of(IEnumerable<Point3d> points)
        {
            var e = new Extents3d();
            foreach (var p in points) e.AddPoint(p);
            return e;
        }

        public static Extents3d ExtentsOf(Entity e) { try { return e.GeometricExtents; } catch (Autodesk.AutoCAD.Runtime.Exception) { return new Extents3d(); } }

        public static double AreaOf(Entity e) => e is Region r ? r.Area : e is Curve c ? c.Area : 0;

        public static Point3d CentreOf(Entity e) { var x = ExtentsOf(e); return Empty(x) ? Point3d.Origin : Centre(x); }
    }

    /// <summary>A solid, not modelled: the box of what it was built from and a volume from that input.</summary>
    public class Solid3d : Entity
    {
        private Extents3d box = new Extents3d();
        private double volume;

        public Solid3d() { }
        internal override string DxfName => "3DSOLID";

        internal bool IsEmpty => BoxMath.Empty(box);

        private void Set(Extents3d extents, double vol)
        {
            box = extents; volume = Math.Max(0, vol);
        }

        public void CreateBox(double xLen, double yLen, double zLen)
        {
            if (xLen <= 0 || yLen <= 0 || zLen <= 0) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            Set(new Extents3d(new Point3d(-xLen / 2, -yLen / 2, -zLen / 2), new Point3d(xLen / 2, yLen / 2, zLen / 2)), xLen * yLen * zLen);
        }

        /// <summary>
        /// The sweep options are ignored here, whereas AutoCAD applies the draft, twist and other
        /// settings they carry.
        /// </summary>
        public void CreateExtrudedSolid(Entity sweepEnt, Vector3d directionVector, SweepOptions sweepOptions)
        {
            var e = BoxMath.ExtentsOf(sweepEnt);
            if (BoxMath.Empty(e) || directionVector.IsZeroLength()) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            var moved = e; moved.TransformBy(Matrix3d.Displacement(directionVector));
            e.AddExtents(moved);
            var n = sweepEnt is Region r ? r.Normal : sweepEnt is Curve c ? c.PlaneNormal : Vector3d.ZAxis;
            Set(e, BoxMath.AreaOf(sweepEnt) * Math.Abs(directionVector.DotProduct(n)));
        }

        public void CreateRevolvedSolid(Entity revEnt, Point3d axisPoint, Vector3d axisDir, double revAngle, double startAngle, RevolveOptions revolveOptions)
        {
            // The input's box corners turned about the axis through the angle (sampled), and Pappus' volume.
            var e = BoxMath.ExtentsOf(revEnt);
            if (BoxMath.Empty(e)) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            var result = new Extents3d();
            const int steps = 64;
            for (int i = 0; i <= steps; i++)
            {
                var m = Matrix3d.Rotation(startAngle + revAngle * i / steps, axisDir, axisPoint);
                foreach (var p in BoxMath.Corners(e)) result.AddPoint(p.TransformBy(m));
            }
            var centre = BoxMath.CentreOf(revEnt); var axis = axisDir.GetNormal();
            var radial = (centre - axisPoint) - axis * (centre - axisPoint).DotProduct(axis);
            Set(result, BoxMath.AreaOf(revEnt) * radial.Length * Math.Abs(revAngle));
        }

        /// <summary>
        /// The sweep options are ignored and the profile is not carried along the path, unlike
        /// AutoCAD, which uses the alignment, bank and base point to place the profile on the path.
        /// </summary>
        public void CreateSweptSolid(Entity sweepEntity, Entity pathEntity, SweepOptions sweepOptions)
        {
            // The path's box grown by the profile's half diagonal; area × path length.
            var path = BoxMath.ExtentsOf(pathEntity); var profile = BoxMath.ExtentsOf(sweepEntity);
            if (BoxMath.Empty(path) || BoxMath.Empty(profile)) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            double grow = (profile.MaxPoint - profile.MinPoint).Length / 2;
            var g = new Vector3d(grow, grow, grow);
            double length = pathEntity is Curve c ? c.GetDistanceAtParameter(c.EndParam) : (path.MaxPoint - path.MinPoint).Length;
            Set(new Extents3d(path.MinPoint - g, path.MaxPoint + g), BoxMath.AreaOf(sweepEntity) * length);
        }

        /// <summary>
        /// The loft options and the path curve are ignored, and guide curves only widen the box,
        /// whereas AutoCAD shapes the loft by all of them.
        /// </summary>
        public void CreateLoftedSolid(Entity[] crossSectionCurves, Entity[] guideCurves, Entity pathCurve, LoftOptions options)
        {
            if (crossSectionCurves == null || crossSectionCurves.Length < 2) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            var e = new Extents3d();
            foreach (var s in crossSectionCurves.Concat(guideCurves ?? new Entity[0])) e.AddExtents(BoxMath.ExtentsOf(s));
            double vol = 0;
            for (int i = 0; i + 1 < crossSectionCurves.Length; i++)
                vol += (BoxMath.AreaOf(crossSectionCurves[i]) + BoxMath.AreaOf(crossSectionCurves[i + 1])) / 2
                       * BoxMath.CentreOf(crossSectionCurves[i]).DistanceTo(BoxMath.CentreOf(crossSectionCurves[i + 1]));
            Set(e, vol);
        }

        /// <summary>A solid closed by the surfaces: their joint box and the volume of that box.</summary>
        public void CreateSculptedSolid(Entity[] limitingBodies, IntegerCollection limitingFlags)
        {
            // The limiting flags are ignored, unlike AutoCAD, which uses them when building the
            // sculpted solid.
            var e = new Extents3d();
            foreach (var s in limitingBodies) e.AddExtents(BoxMath.ExtentsOf(s));
            if (BoxMath.Empty(e)) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            Set(e, BoxMath.Volume(e));
        }

        public void BooleanOperation(BooleanOperationType operation, Solid3d solid)
        {
            var overlap = BoxMath.Overlap(box, solid.box);
            double shared = Math.Min(BoxMath.Volume(overlap), Math.Min(volume, solid.volume));
            switch (operation)
            {
                case BooleanOperationType.BoolUnite:
                    box.AddExtents(solid.box); volume = volume + solid.volume - shared; break;
                case BooleanOperationType.BoolSubtract:
                    volume -= shared; break;
                case BooleanOperationType.BoolIntersect:
                    box = overlap; volume = shared; break;
            }
            if (volume <= 0) { volume = 0; if (operation != BooleanOperationType.BoolUnite) box = new Extents3d(); }
            // The argument is used up, as in the host.
            solid.box = new Extents3d(); solid.volume = 0;
        }

        /// <summary>Keeps the part on the side the plane's normal points to.</summary>
        public void Slice(Plane plane)
        {
            if (IsEmpty) return;
            double before = BoxMath.Volume(box);
            var kept = BoxMath.Of(BoxMath.Clip(box, plane, false));
            volume = before > 0 ? volume * BoxMath.Volume(kept) / before : 0;
            box = kept;
        }

        /// <summary>True when the boxes of the two solids overlap with some volume.</summary>
        public bool CheckInterference(Solid3d otherSolid) => BoxMath.Volume(BoxMath.Overlap(box, otherSolid.box)) > 1e-9;

        /// <summary>The plane's cut through the solid's box, as a region (an empty region when the plane misses it).</summary>
        public Region GetSection(Plane plane)
        {
            if (IsEmpty) return new Region();
            var pts = BoxMath.Clip(box, plane, true);
            var centre = pts.Count == 0 ? Point3d.Origin : new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            var x = plane.Normal.GetPerpendicularVector().GetNormal(); var y = plane.Normal.CrossProduct(x);
            var ring = pts.OrderBy(p => Math.Atan2((p - centre).DotProduct(y), (p - centre).DotProduct(x))).ToList();
            var unique = new List<Point3d>();
            foreach (var p in ring) if (!unique.Any(q => q.DistanceTo(p) < 1e-9)) unique.Add(p);
            if (unique.Count < 3) return new Region();
            var loop = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(unique.ToArray()), true);
            return new Region(new List<Curve> { loop }, plane.Normal);
        }

        public Solid3dMassProperties MassProperties
        {
            get
            {
                Point3d a = box.MinPoint, b = box.MaxPoint; bool empty = IsEmpty;
                double dx = empty ? 0 : b.X - a.X, dy = empty ? 0 : b.Y - a.Y, dz = empty ? 0 : b.Z - a.Z;
                // Moments of a uniform box of the solid's volume (density 1).
                var moments = new Vector3d(volume * (dy * dy + dz * dz) / 12, volume * (dx * dx + dz * dz) / 12, volume * (dx * dx + dy * dy) / 12);
                // The centroid is the box centre, not the true centroid that AutoCAD computes from
                // the body.
                return new Solid3dMassProperties(volume, empty ? Point3d.Origin : BoxMath.Centre(box), moments, box);
            }
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                if (IsEmpty) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidExtents);
                return box;
            }
        }

        internal override IEnumerable<Seg> Segments()
        {
            if (IsEmpty) yield break;
            var c = BoxMath.Corners(box);
            foreach (var e in BoxMath.Edges) yield return new LineSeg(c[e[0]], c[e[1]]);
        }

        public override void TransformBy(Matrix3d transform)
        {
            if (!IsEmpty) box.TransformBy(transform);
            volume *= Math.Abs(transform.Determinant);
        }

        /// <summary>The faces of the box, as regions.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            // Any solid explodes into the six faces of its box, whatever it was built from,
            // whereas AutoCAD gives the regions or bodies of its actual faces.
            if (IsEmpty) return;
            var c = BoxMath.Corners(box);
            foreach (var f in BoxMath.Faces)
            {
                var pts = f.Select(i => c[i]).ToArray();
                var n = BoxMath.FaceNormal(c, f).GetNormal();
                entitySet.Add(new Region(new List<Curve> { new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(pts), true) }, n).WithPropertiesOf(this));
            }
        }
    }

    /// <summary>A planar area bounded by closed curves; subtracted regions are kept as holes.</summary>
    public class Region : Entity
    {
        private List<Curve> loops;
        private List<Region> holes = new List<Region>();
        private double? limitedArea;

        internal Region() { loops = new List<Curve>(); }
        internal Region(List<Curve> loops, Vector3d normal) { this.loops = loops; Normal = normal.GetNormal(); }
        internal override string DxfName => "REGION";

        public Vector3d Normal { get; private set; } = Vector3d.ZAxis;
        public bool IsNull => loops.Count == 0;

        /// <summary>One region per closed curve (the host's regions are built from loops of curves).</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            var result = new DBObjectCollection();
            var open = new List<Curve>();
            foreach (DBObject o in curveSegments)
            {
                if (!(o is Curve c)) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
                if (c.Closed || c.IsClosedShape) result.Add(new Region(new List<Curve> { (Curve)c.Clone() }, c.PlaneNormal));
                else open.Add(c);
            }
            // Open curves: chain them end to end into loops.
            while (open.Count > 0)
            {
                var chain = new List<Curve> { open[0] }; open.RemoveAt(0);
                bool grown = true;
                while (grown && !chain[0].StartPoint.IsEqualTo(chain[chain.Count - 1].EndPoint, new Tolerance(1e-6, 1e-6)))
                {
                    grown = false;
                    var end = chain[chain.Count - 1].EndPoint;
                    for (int i = 0; i < open.Count; i++)
                    {
                        var c = open[i];
                        if (c.StartPoint.IsEqualTo(end, new Tolerance(1e-6, 1e-6))) { chain.Add(c); open.RemoveAt(i); grown = true; break; }
                        if (c.EndPoint.IsEqualTo(end, new Tolerance(1e-6, 1e-6))) { var r = (Curve)c.Clone(); r.ReverseCurve(); chain.Add(r); open.RemoveAt(i); grown = true; break; }
                    }
                }
                if (!chain[0].StartPoint.IsEqualTo(chain[chain.Count - 1].EndPoint, new Tolerance(1e-6, 1e-6)))
                    throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
                result.Add(new Region(chain.Select(c => (Curve)c.Clone()).ToList(), chain[0].PlaneNormal));
            }
            return result;
        }

        internal IEnumerable<Piece> AllPieces() => loops.SelectMany(l => l.Pieces());

        public double Area
        {
            get
            {
                double own = Math.Abs(CurveMath.Area(AllPieces().ToList(), Normal));
                // Each hole is subtracted in full, up to this region's own area, whatever its true
                // overlap with the boundary, unlike AutoCAD's exact area.
                double a = own - holes.Sum(h => Math.Min(h.Area, own));
                a = Math.Max(0, a);
                return limitedArea.HasValue ? Math.Min(a, limitedArea.Value) : a;
            }
        }

        public override Plane GetPlane() => new Plane(loops.Count > 0 ? loops[0].StartPoint : Point3d.Origin, Normal);

        public void BooleanOperation(BooleanOperationType operation, Region otherRegion)
        {
            var mine = BoxMath.ExtentsOf(this); var theirs = BoxMath.ExtentsOf(otherRegion);
            bool apart = BoxMath.Empty(BoxMath.Overlap(Flat(mine), Flat(theirs)));
            switch (operation)
            {
                case BooleanOperationType.BoolUnite:
                    loops.AddRange(otherRegion.loops); holes.AddRange(otherRegion.holes); break;
                case BooleanOperationType.BoolSubtract:
                    if (!apart) holes.Add(otherRegion.Copy()); break;
                // Intersection does not cut the boundary as AutoCAD does. Disjoint boxes empty the
                // region, and a box lying inside the other keeps the inner region's loops. Partly
                // overlapping boxes keep this region's loops and only cap its area at the other
                // region's area.
                case BooleanOperationType.BoolIntersect:
                    if (apart) { loops = new List<Curve>(); holes = new List<Region>(); }
                    else if (Inside(theirs, mine)) { loops = otherRegion.loops.Select(l => (Curve)l.Clone()).ToList(); holes = otherRegion.holes.ToList(); }
                    else if (!Inside(mine, theirs)) limitedArea = Math.Min(limitedArea ?? double.MaxValue, otherRegion.Area);
                    break;
            }
            otherRegion.loops = new List<Curve>(); otherRegion.holes = new List<Region>();
        }

        private static Extents3d Flat(Extents3d e) => BoxMath.Empty(e) ? e : new Extents3d(e.MinPoint - new Vector3d(1e-9, 1e-9, 1e-9), e.MaxPoint + new Vector3d(1e-9, 1e-9, 1e-9));
        private static bool Inside(Extents3d a, Extents3d b) =>
            a.MinPoint.X >= b.MinPoint.X - 1e-9 && a.MinPoint.Y >= b.MinPoint.Y - 1e-9 && a.MinPoint.Z >= b.MinPoint.Z - 1e-9 &&
            a.MaxPoint.X <= b.MaxPoint.X + 1e-9 && a.MaxPoint.Y <= b.MaxPoint.Y + 1e-9 && a.MaxPoint.Z <= b.MaxPoint.Z + 1e-9;

        private Region Copy() => (Region)Clone();

        internal override IEnumerable<Seg> Segments() => AllPieces().Select(p => p.Seg).Concat(holes.SelectMany(h => h.Segments()));

        public override void TransformBy(Matrix3d transform)
        {
            foreach (var l in loops) l.TransformBy(transform);
            foreach (var h in holes) h.TransformBy(transform);
            double det = transform.Determinant;
            Normal = Normal.TransformBy(transform).GetNormal();
            if (det < 0) Normal = -Normal;
            if (limitedArea.HasValue) limitedArea *= Math.Abs(det);
        }

        /// <summary>The boundary curves (and the holes' curves), as copies.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var l in loops)
            {
                if (l is Polyline || l is Polyline3d) l.Explode(entitySet);
                else entitySet.Add(((Curve)l.Clone()).WithPropertiesOf(this));
            }
            foreach (var h in holes) h.Explode(entitySet);
        }

        protected override void CopyFrom(DBObject source)
        {
            loops = loops.Select(l => (Curve)l.Clone()).ToList();
            holes = holes.Select(h => (Region)h.Clone()).ToList();
        }
    }

    /// <summary>A surface, not modelled: the entities it was built from.</summary>
    public abstract class Surface : Entity
    {
        private protected List<Entity> inputs = new List<Entity>();
        public override Extents3d GeometricExtents
        {
            get
            {
                var e = new Extents3d();
                foreach (var i in inputs) e.AddExtents(BoxMath.ExtentsOf(i));
                if (BoxMath.Empty(e)) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidExtents);
                return e;
            }
        }
        internal override IEnumerable<Seg> Segments() => inputs.SelectMany(i => i.Segments()).ToList();
        public override void TransformBy(Matrix3d transform) { foreach (var i in inputs) i.TransformBy(transform); }
        protected override void CopyFrom(DBObject source) { inputs = inputs.Select(e => (Entity)e.Clone()).ToList(); }
    }

    public class PlaneSurface : Surface
    {
        internal override string DxfName => "PLANESURFACE";
        public void CreateFromRegion(Region region) { inputs = new List<Entity> { (Entity)region.Clone() }; }
    }

    public class LoftedSurface : Surface
    {
        internal override string DxfName => "LOFTEDSURFACE";
        /// <summary>
        /// The path curve and the loft options are ignored, unlike AutoCAD, which shapes the
        /// surface by them.
        /// </summary>
        public void CreateLoftedSurface(Entity[] crossSectionCurves, Entity[] guideCurves, Entity pathCurve, LoftOptions options)
        {
            if (crossSectionCurves == null || crossSectionCurves.Length < 2) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            inputs = crossSectionCurves.Concat(guideCurves ?? new Entity[0]).Where(e => e != null).Select(e => (Entity)e.Clone()).ToList();
        }
    }
}
