// Stand-in for the Advance Steel API, namespaces Autodesk.AdvanceSteel.ConstructionTypes (AtomicElement) and
// Autodesk.AdvanceSteel.Modelling (beams, plates, folded plates, special parts and their features): only what
// 003_SolmeMex/src/Bridge.cs calls. Elements are held in memory with their profile, points, contours and features.
// Writing one puts a representation entity in AutoCAD's drawing (stubs/AutoCAD); CreateACIS adds the element's
// bodies to model space, built from its own geometry with the AutoCAD stand-in's solids (extrusions of its
// section or contour, sliced by its end cuts).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Profiles;
using ADB = Autodesk.AutoCAD.DatabaseServices;
using AG = Autodesk.AutoCAD.Geometry;

namespace Autodesk.AdvanceSteel
{
    /// <summary>Regions and drawing access shared by the elements.</summary>
    internal static class Shapes
    {
        /// <summary>A closed outline (bulge after each vertex) in the plane of normal, as a region.</summary>
        internal static ADB.Region Region(IList<AG.Point3d> points, IList<double> bulges, AG.Vector3d normal)
        {
            var toPlane = AG.Matrix3d.PlaneToWorld(normal).Inverse();
            var outline = new ADB.Polyline { Normal = normal.GetNormal(), Closed = true, Elevation = points[0].TransformBy(toPlane).Z };
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i].TransformBy(toPlane);
                outline.AddVertexAt(i, new AG.Point2d(p.X, p.Y), bulges[i], 0, 0);
            }
            return Region(outline);
        }

        internal static ADB.Region Region(ADB.Curve closed) => (ADB.Region)ADB.Region.CreateFromCurves(new ADB.DBObjectCollection { closed })[0];

        /// <summary>Appends the entities to the drawing's model space, in a transaction of its own (nested in any open one).</summary>
        internal static List<ADB.ObjectId> Append(ADB.Database db, IEnumerable<ADB.Entity> entities)
        {
            var ids = new List<ADB.ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (ADB.BlockTableRecord)tr.GetObject(ADB.SymbolUtilityServices.GetBlockModelSpaceId(db), ADB.OpenMode.ForWrite);
                foreach (var entity in entities)
                {
                    ids.Add(space.AppendEntity(entity));
                    tr.AddNewlyCreatedDBObject(entity, true);
                }
                tr.Commit();
            }
            return ids;
        }
    }
}

namespace Autodesk.AdvanceSteel.ConstructionTypes
{
    /// <summary>A model element: drawn in the drawing by a representation entity, with features and bodies.</summary>
    public abstract class AtomicElement : FilerObject
    {
        internal ADB.ObjectId Representation;
        internal readonly List<FilerObject> Features = new List<FilerObject>();

        /// <summary>The element's solid bodies, new and in no database.</summary>
        internal abstract IEnumerable<ADB.Solid3d> Bodies();

        /// <summary>Adds the feature; on an element already in the model the feature is written with it.</summary>
        public void AddFeature(FilerObject feature)
        {
            Features.Add(feature);
            if (InDatabase) feature.WriteToDb();
        }

        public override void WriteToDb()
        {
            if (InDatabase) return;
            base.WriteToDb();
            var representation = new AdvanceSteelObject(this);
            representation.SetDatabaseDefaults(Database);
            Representation = Shapes.Append(Database, new[] { representation })[0];
            foreach (var feature in Features) feature.WriteToDb();
        }

        internal override void Remove()
        {
            foreach (var feature in Features) if (feature.InDatabase) feature.Remove();
            if (!Representation.IsNull && !Representation.IsErased)
                using (var tr = Database.TransactionManager.StartTransaction())
                {
                    tr.GetObject(Representation, ADB.OpenMode.ForWrite).Erase();
                    tr.Commit();
                }
            base.Remove();
        }

        /// <summary>Puts the element's representation on the layer; create makes the layer when the drawing lacks it.</summary>
        public void SetLayer(string layer, bool create)
        {
            if (!InDatabase) throw new InvalidOperationException("The element is not in the model.");
            using (var tr = Database.TransactionManager.StartTransaction())
            {
                var layers = (ADB.LayerTable)tr.GetObject(Database.LayerTableId, ADB.OpenMode.ForRead);
                if (!layers.Has(layer))
                {
                    if (!create) throw new ArgumentException("The drawing has no layer \"" + layer + "\".");
                    layers.UpgradeOpen();
                    var record = new ADB.LayerTableRecord { Name = layer };
                    layers.Add(record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }
                ((ADB.Entity)tr.GetObject(Representation, ADB.OpenMode.ForWrite)).Layer = layer;
                tr.Commit();
            }
        }

        /// <summary>Adds the element's bodies to the drawing's model space (on the element's layer) and returns their ids.</summary>
        public ObjectId[] CreateACIS()
        {
            if (!InDatabase) throw new InvalidOperationException("The element is not in the model.");
            var layer = ((ADB.Entity)Representation.GetObject(ADB.OpenMode.ForRead)).Layer;
            var bodies = Bodies().ToList();
            foreach (var body in bodies) { body.SetDatabaseDefaults(Database); body.Layer = layer; }
            return Shapes.Append(Database, bodies).Select(id => new ObjectId(id)).ToArray();
        }
    }

    /// <summary>The drawing entity that stands for an Advance Steel element; its extents are those of the element's bodies.</summary>
    internal sealed class AdvanceSteelObject : ADB.Entity
    {
        private readonly AtomicElement element;
        internal AdvanceSteelObject(AtomicElement element) { this.element = element; }

        public override ADB.Extents3d GeometricExtents
        {
            get
            {
                var extents = new ADB.Extents3d();
                foreach (var body in element.Bodies()) using (body) extents.AddExtents(body.GeometricExtents);
                return extents;
            }
        }
    }
}

namespace Autodesk.AdvanceSteel.Modelling
{
    public abstract class Beam : AtomicElement
    {
        /// <summary>Where the section sits on the system line (start to end): RefAxCenter puts its middle there.</summary>
        public enum eRefAxis { RefAxCenter }
        public enum eEnd { kStart, kEnd }

        internal readonly string ProfileName;
        internal readonly ProfileType Profile;
        internal readonly AG.Point3d Start, End;
        internal readonly AG.Vector3d Up;

        internal Beam(string profileName, Point3d start, Point3d end, Vector3d up)
        {
            Profile = ProfilesManager.Find(profileName);
            ProfileName = profileName; Start = start.Acad; End = end.Acad; Up = up.Acad;
            if (Start.DistanceTo(End) <= 0) throw new ArgumentException("A beam needs two different end points.");
        }

        public eRefAxis RefAxis { get; set; }
        public Point3d GetPointAtStart() => new Point3d(Start.X, Start.Y, Start.Z);
        public Point3d GetPointAtEnd() => new Point3d(End.X, End.Y, End.Z);
    }

    /// <summary>A beam along a straight system line, its section turned so that the section's height runs along up.</summary>
    public sealed class StraightBeam : Beam
    {
        public StraightBeam(string profileName, Point3d start, Point3d end, Vector3d up) : base(profileName, start, end, up) { }

        /// <summary>
        /// The section swept along the system line. Each end cut sets that end's face: the sweep runs on as far as
        /// the cut plane reaches past the square end, and is sliced by that plane.
        /// </summary>
        internal override IEnumerable<ADB.Solid3d> Bodies()
        {
            var axis = (End - Start).GetNormal(); double length = Start.DistanceTo(End);
            var up = (Up - axis * Up.DotProduct(axis)).GetNormal();
            var side = up.CrossProduct(axis).GetNormal();
            var corners = new[] { -1, 1 }.SelectMany(i => new[] { -1, 1 }.Select(j => side * (i * Profile.Width / 2) + up * (j * Profile.Height / 2))).ToList();
            var cuts = new List<AG.Plane>();
            double back = 0, ahead = 0;
            foreach (var cut in Features.OfType<BeamShortening>())
            {
                bool atStart = cut.End == eEnd.kStart;
                var inward = atStart ? axis : -axis;
                var point = (cut.IsSet ? cut.Point : atStart ? Start : End) + inward * cut.Length;
                var normal = cut.IsSet ? cut.Normal : axis;
                double along = axis.DotProduct(normal);
                if (Math.Abs(along) < 1e-9) throw new InvalidOperationException("An end cut runs along the beam.");
                // Where each edge of the section's box meets the cut plane, measured along the axis from the start.
                var meets = corners.Select(c => (point - (Start + c)).DotProduct(normal) / along).ToList();
                if (atStart) back = Math.Max(back, -meets.Min()); else ahead = Math.Max(ahead, meets.Max() - length);
                cuts.Add(new AG.Plane(point, (Start + (End - Start) / 2 - point).DotProduct(normal) < 0 ? -normal : normal));
            }
            var solid = new ADB.Solid3d();
            using (var section = Profile.Section(Start - axis * back, side, up))
                solid.CreateExtrudedSolid(section, axis * (length + back + ahead), new ADB.SweepOptions());
            foreach (var plane in cuts) solid.Slice(plane);
            yield return solid;
        }
    }

    /// <summary>An end cut of a beam: shortens the end by the length, square or (once Set) along a plane.</summary>
    public sealed class BeamShortening : FilerObject
    {
        internal Beam.eEnd End;
        internal readonly double Length;
        internal AG.Point3d Point;
        internal AG.Vector3d Normal;
        internal bool IsSet;

        public BeamShortening(Beam.eEnd end, double length) { End = end; Length = length; }

        public void Set(Point3d point, Vector3d normal, Beam.eEnd end)
        {
            Point = point.Acad; Normal = normal.Acad.GetNormal(); End = end; IsSet = true;
        }
    }

    /// <summary>A flat plate: a contour (vertices and bulges) in its plane and a thickness, placed by Portioning.</summary>
    public abstract class PlateBase : AtomicElement
    {
        internal readonly AG.Point3d Origin;
        internal readonly AG.Vector3d Normal;
        internal readonly double Thickness;
        internal List<AG.Point3d> Contour;
        internal List<double> Bulges;

        internal PlateBase(Plane plane, Point3d[] contour, double thickness)
        {
            Origin = plane.Origin; Normal = plane.Normal; Thickness = thickness;
            Contour = contour.Select(p => p.Acad).ToList(); Bulges = Contour.Select(p => 0.0).ToList();
        }

        /// <summary>Share of the thickness below the contour plane (0: all on the normal's side, 0.5: centred).</summary>
        public double Portioning { get; set; }

        /// <summary>Replaces the outer contour; no features are made or dropped by it.</summary>
        public void SetOuterContour(Polyline3d contour, out IEnumerable<ObjectId> added, out IEnumerable<ObjectId> removed)
        {
            Contour = contour.Vertices.ToList(); Bulges = contour.Bulges.ToList();
            added = new ObjectId[0]; removed = new ObjectId[0];
        }

        private AG.Point3d OnPlane(AG.Point3d p) => p - Normal * (p - Origin).DotProduct(Normal);

        /// <summary>The contour in the plate's plane less its notches, extruded through the thickness.</summary>
        internal ADB.Solid3d Body()
        {
            var region = Shapes.Region(Contour.Select(OnPlane).ToList(), Bulges, Normal);
            foreach (var notch in Features.OfType<PlateContourNotch>())
                region.BooleanOperation(ADB.BooleanOperationType.BoolSubtract, Shapes.Region(notch.Contour.Vertices.Select(OnPlane).ToList(), notch.Contour.Bulges.ToList(), Normal));
            region.TransformBy(AG.Matrix3d.Displacement(-Normal * (Thickness * Portioning)));
            var solid = new ADB.Solid3d();
            solid.CreateExtrudedSolid(region, Normal * Thickness, new ADB.SweepOptions());
            return solid;
        }
    }

    public sealed class Plate : PlateBase
    {
        public Plate(Plane plane, Point3d[] contour, double thickness) : base(plane, contour, thickness) { }
        internal override IEnumerable<ADB.Solid3d> Bodies() { yield return Body(); }
    }

    /// <summary>A cut-out of a plate along a closed outline.</summary>
    public sealed class PlateContourNotch : FilerObject
    {
        internal readonly Polyline3d Contour;

        public PlateContourNotch(Plate plate, int contourIndex, Polyline3d contour, Vector3d normal, Vector3d xDirection) { Contour = contour; }
    }

    /// <summary>One fold of a folded plate.</summary>
    public sealed class PlateFold : PlateBase
    {
        public PlateFold(Plane plane, Point3d[] contour, double thickness) : base(plane, contour, thickness) { }
        internal override IEnumerable<ADB.Solid3d> Bodies() { yield return Body(); }
    }

    /// <summary>The bend between two folds of a folded plate, along a line, with its radius.</summary>
    public sealed class PlateFoldRelation : FilerObject
    {
        internal PlateFoldRelation(double radius) { Radius = radius; }

        public double Radius { get; set; }
    }

    /// <summary>Folds joined by bends. Its bodies are those of the folds (the bends' own material is not modelled).</summary>
    public sealed class FoldedPlate : AtomicElement
    {
        private readonly List<PlateFold> folds = new List<PlateFold>();
        private readonly List<PlateFoldRelation> relations = new List<PlateFoldRelation>();

        /// <summary>The main fold is a length by width rectangle about the centre, in the plane.</summary>
        public FoldedPlate(Plane plane, Point3d centre, double length, double width, double thickness)
        {
            var toWorld = AG.Matrix3d.PlaneToWorld(plane.Normal);
            var x = AG.Vector3d.XAxis.TransformBy(toWorld) * (length / 2); var y = AG.Vector3d.YAxis.TransformBy(toWorld) * (width / 2);
            var c = centre.Acad;
            var corners = new[] { c - x - y, c + x - y, c + x + y, c - x + y }.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray();
            folds.Add(new PlateFold(plane, corners, thickness));
        }

        public PlateFold MainFold => folds[0];
        public ObjectId MainFoldId => folds[0].Id;

        public double Portioning { get => folds[0].Portioning; set => folds[0].Portioning = value; }

        /// <summary>Joins the fold to the fold with that id, bent along start–end with the radius.</summary>
        public void ExtendBy(PlateFold fold, ObjectId foldId, Point3d start, Point3d end, double radius)
        {
            if (!folds.Any(f => f.Id == foldId)) throw new ArgumentException("The folded plate has no such fold.");
            folds.Add(fold);
            relations.Add(new PlateFoldRelation(radius));
        }

        public PlateFold[] GetAllFolds() => folds.ToArray();
        public PlateFoldRelation[] GetAllFoldRelations() => relations.ToArray();

        /// <summary>Folds and bends are live objects in memory: there is nothing to recompute.</summary>
        public void Update() { }

        internal override IEnumerable<ADB.Solid3d> Bodies() => folds.Select(f => f.Body()).ToList();
    }

    /// <summary>A part drawn by a block of the drawing, placed by a transformation and scaled.</summary>
    public sealed class SpecialPart : AtomicElement
    {
        private readonly AG.Matrix3d placement;
        private string blockName;
        private double scale = 1;

        public SpecialPart(Matrix3d transform) { placement = transform.Acad; }

        public void SetBlock(string blockName, double scale) { this.blockName = blockName; this.scale = scale; }

        /// <summary>Copies of the solids in the block, scaled and placed.</summary>
        internal override IEnumerable<ADB.Solid3d> Bodies()
        {
            var blocks = (ADB.BlockTable)Database.BlockTableId.GetObject(ADB.OpenMode.ForRead);
            if (blockName == null || !blocks.Has(blockName)) throw new InvalidOperationException("The drawing has no block \"" + blockName + "\".");
            var block = (ADB.BlockTableRecord)blocks[blockName].GetObject(ADB.OpenMode.ForRead);
            var transform = placement * new AG.Matrix3d(new double[] { scale, 0, 0, 0, 0, scale, 0, 0, 0, 0, scale, 0, 0, 0, 0, 1 });
            var result = new List<ADB.Solid3d>();
            foreach (ADB.ObjectId id in block)
                if (id.GetObject(ADB.OpenMode.ForRead) is ADB.Solid3d solid)
                {
                    var copy = (ADB.Solid3d)solid.Clone();
                    copy.TransformBy(transform);
                    result.Add(copy);
                }
            return result;
        }
    }
}
