// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.DatabaseServices (Entity and the non-curve
// entities: texts, block references, dimensions): only what the plug-in calls. Entities keep their
// properties; text extents are estimated from the height and the number of characters.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Entity keeps layer, colour, linetype and visibility, and each subclass reduces its shape to
    /// straight and circular pieces, from which extents and intersections are worked out. Unlike
    /// AutoCAD, which measures text from its font, this stub estimates text extents from the height
    /// and the number of characters. This enum has only three of AutoCAD's attachment points, with
    /// AutoCAD's numbers.
    /// </summary>
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, MiddleLeft = 4 }

    public abstract class Entity : DBObject
    {
        private string layer = "0";

        public string Layer { get => layer; set => layer = value ?? "0"; }

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex
        {
            get => Color.ColorIndex;
            set => Color = value == 256 ? Color.FromColorIndex(ColorMethod.ByLayer, 256) : value == 0 ? Color.FromColorIndex(ColorMethod.ByBlock, 0) : Color.FromColorIndex(ColorMethod.ByAci, (short)value);
        }
        public string Linetype { get; set; } = "ByLayer";
        public double LinetypeScale { get; set; } = 1;
        public bool Visible { get; set; } = true;

        internal void CopyPropertiesFrom(Entity source)
        {
            layer = source.layer; Color = source.Color; Linetype = source.Linetype; LinetypeScale = source.LinetypeScale;
            Visible = source.Visible;
        }

        public void SetDatabaseDefaults() { SetDatabaseDefaults(Database); }

        /// <summary>Current layer of the database, colour and linetype by layer.</summary>
        public void SetDatabaseDefaults(Database db)
        {
            if (db != null && db.Clayer.Slot?.Object is LayerTableRecord current) layer = current.Name; else layer = "0";
            // AutoCAD applies the database's current colour and linetype settings here, but the
            // stub always resets colour and linetype to ByLayer, whatever the database holds.
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            Linetype = "ByLayer"; LinetypeScale = 1; Visible = true;
        }

        /// <summary>The entity's straight and circular pieces (for intersections); empty where it has none.</summary>
        internal virtual IEnumerable<Seg> Segments() => Enumerable.Empty<Seg>();

        public virtual Extents3d GeometricExtents
        {
            get
            {
                var e = new Extents3d(); bool any = false;
                foreach (var s in Segments()) { s.AddExtents(ref e); any = true; }
                // Extents here are the box of the entity's pieces, so for text and dimensions they
                // differ from AutoCAD's, which cover the drawn characters, arrows and text.
                if (!any) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidExtents);
                return e;
            }
        }

        /// <summary>
        /// An entity type that does not override this is left unchanged by the stub, unlike
        /// AutoCAD, which transforms every entity.
        /// </summary>
        public virtual void TransformBy(Matrix3d transform) { }

        internal Entity GetTransformedCopy(Matrix3d transform)
        {
            var copy = (Entity)Clone();
            copy.TransformBy(transform);
            return copy;
        }

        /// <summary>
        /// Text, multi-line text and dimensions do not override this, so they throw here, whereas
        /// AutoCAD explodes multi-line text and dimensions into simpler entities.
        /// </summary>
        public virtual void Explode(DBObjectCollection entitySet) =>
            throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable);

        /// <summary>
        /// The two graphic system markers are ignored, whereas AutoCAD uses them to pick
        /// subentities.
        /// </summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            bool extendThis = intersectType == Intersect.ExtendThis || intersectType == Intersect.ExtendBoth;
            bool extendOther = intersectType == Intersect.ExtendArgument || intersectType == Intersect.ExtendBoth;
            var mine = Segments().ToList(); var theirs = entityPointer.Segments().ToList();
            foreach (var a in mine)
                foreach (var b in theirs)
                    foreach (var (p, u1, u2) in CurveMath.Cross(a, b))
                    {
                        // Extension applies to a single line or arc (lines run on, arcs become whole circles).
                        bool onA = (extendThis && mine.Count == 1) || (u1 >= -1e-9 && u1 <= 1 + 1e-9);
                        bool onB = (extendOther && theirs.Count == 1) || (u2 >= -1e-9 && u2 <= 1 + 1e-9);
                        if (onA && onB && !points.Cast<Point3d>().Any(q => q.DistanceTo(p) < 1e-9)) points.Add(p);
                    }
        }

        /// <summary>The entity's plane; throws for an entity that does not lie in one.</summary>
        public virtual Plane GetPlane() => throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable);

        /// <summary>
        /// Empty in the stub, so nothing is highlighted, whereas AutoCAD highlights the entity on
        /// screen.
        /// </summary>
        public void Highlight() { }
        public void Unhighlight() { }
    }

    /// <summary>Single-line text. Extents: a box of 0.9 × height per character by the height, along the rotation.</summary>
    public class DBText : Entity
    {
        internal override string DxfName => "TEXT";
        public Point3d Position { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public string TextString { get; set; } = "";
        public ObjectId TextStyleId { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        internal override IEnumerable<Seg> Segments()
        {
            double w = 0.9 * Height * Math.Max(1, TextString.Length);
            var x = CurveMath.OcsX(Normal).RotateBy(Rotation, Normal); var y = Normal.CrossProduct(x) * Height;
            var o = Position; x *= w;
            return new Seg[] { new LineSeg(o, o + x), new LineSeg(o + x, o + x + y), new LineSeg(o + x + y, o + y), new LineSeg(o + y, o) };
        }

        public override void TransformBy(Matrix3d transform)
        {
            var x = CurveMath.OcsX(Normal).RotateBy(Rotation, Normal).TransformBy(transform);
            var y = Normal.CrossProduct(CurveMath.OcsX(Normal).RotateBy(Rotation, Normal)).TransformBy(transform);
            Position = Position.TransformBy(transform);
            Height *= y.Length;
            Normal = x.CrossProduct(y).GetNormal();
            Rotation = CurveMath.OcsX(Normal).GetAngleTo(x, Normal);
        }
    }

    /// <summary>Multi-line text. Extents: Width (or 0.9 × height per character of the longest line) by the lines' height.</summary>
    public class MText : Entity
    {
        internal override string DxfName => "MTEXT";
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public string Contents { get; set; } = "";
        public string Text => System.Text.RegularExpressions.Regex.Replace(Contents.Replace("\\P", "\n"), @"\\[A-Za-z][^;]*;|[{}]", "");
        public ObjectId TextStyleId { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        private double ActualWidth => Width > 0 ? Width : 0.9 * TextHeight * Text.Split('\n').Max(l => l.Length);
        private double ActualHeight => TextHeight * (1.667 * (Text.Split('\n').Length - 1) + 1);

        internal override IEnumerable<Seg> Segments()
        {
            double w = ActualWidth, h = ActualHeight;
            int a = (int)Attachment - 1;
            double left = -(a % 3) * w / 2, top = (a / 3) * h / 2;
            var x = CurveMath.OcsX(Normal).RotateBy(Rotation, Normal); var y = Normal.CrossProduct(x);
            Point3d p0 = Location + x * left + y * (top - h), p1 = p0 + x * w, p2 = p1 + y * h, p3 = p0 + y * h;
            return new Seg[] { new LineSeg(p0, p1), new LineSeg(p1, p2), new LineSeg(p2, p3), new LineSeg(p3, p0) };
        }

        public override void TransformBy(Matrix3d transform)
        {
            var x = CurveMath.OcsX(Normal).RotateBy(Rotation, Normal).TransformBy(transform);
            var y = Normal.CrossProduct(CurveMath.OcsX(Normal).RotateBy(Rotation, Normal)).TransformBy(transform);
            Location = Location.TransformBy(transform);
            TextHeight *= y.Length; Width *= x.Length;
            Normal = x.CrossProduct(y).GetNormal();
            Rotation = CurveMath.OcsX(Normal).GetAngleTo(x, Normal);
        }
    }

    /// <summary>An insert of a block definition, placed by a full transform.</summary>
    public class BlockReference : Entity
    {
        private Matrix3d placement = Matrix3d.Identity;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            placement = Matrix3d.Displacement(position - Point3d.Origin);
            BlockTableRecord = blockTableRecord;
        }

        internal override string DxfName => "INSERT";
        public ObjectId BlockTableRecord { get; set; }
        /// <summary>The attribute references of the insert (the stand-in makes none).</summary>
        public AttributeCollection AttributeCollection { get; } = new AttributeCollection();

        public Point3d Position
        {
            get => Point3d.Origin.TransformBy(placement);
            set => placement = Matrix3d.Displacement(value - Position) * placement;
        }

        /// <summary>Block coordinates to world: the placement after moving the block's base point to the origin.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                var origin = (BlockTableRecord.Slot?.Object as BlockTableRecord)?.Origin ?? Point3d.Origin;
                return placement * Matrix3d.Displacement(Point3d.Origin - origin);
            }
        }

        public override void TransformBy(Matrix3d transform) { placement = transform * placement; }

        private IEnumerable<Entity> Definition() =>
            (BlockTableRecord.Slot?.Object as BlockTableRecord)?.Cast<ObjectId>().Select(id => id.Slot.Object).OfType<Entity>() ?? Enumerable.Empty<Entity>();

        public override void Explode(DBObjectCollection entitySet)
        {
            var m = BlockTransform;
            foreach (var e in Definition()) entitySet.Add(e.GetTransformedCopy(m));
        }

        internal override IEnumerable<Seg> Segments()
        {
            var m = BlockTransform;
            return Definition().SelectMany(e => e.Segments().Select(s => s.Transformed(m))).ToList();
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                var e = new Extents3d(); bool any = false; var m = BlockTransform;
                foreach (var d in Definition())
                {
                    Extents3d de;
                    try { de = d.GeometricExtents; } catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                    if (d is Curve) foreach (var s in d.Segments()) s.Transformed(m).AddExtents(ref e);
                    else { de.TransformBy(m); e.AddExtents(de); }
                    any = true;
                }
                if (!any) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidExtents);
                return e;
            }
        }
    }

    public sealed class AttributeCollection
    {
        public int Count => 0;
    }

    /// <summary>A dimension: keeps its defining points, text and style; measures from its points.</summary>
    public abstract class Dimension : Entity
    {
        protected Dimension(string text, ObjectId style) { DimensionText = text ?? ""; DimensionStyle = style; }
        internal string DimensionText { get; set; }
        internal ObjectId DimensionStyle { get; set; }
        internal abstract Point3d[] Defining { get; set; }
        /// <summary>
        /// The pieces join the defining points in order rather than following the dimension's drawn
        /// lines as in AutoCAD, so extents and intersections follow those points only.
        /// </summary>
        internal override IEnumerable<Seg> Segments()
        {
            var p = Defining;
            for (int i = 0; i + 1 < p.Length; i++) yield return new LineSeg(p[i], p[i + 1]);
        }
        public override void TransformBy(Matrix3d transform) { Defining = Defining.Select(p => p.TransformBy(transform)).ToArray(); }
    }

    public class AlignedDimension : Dimension
    {
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle) : base(dimText, dimStyle)
        { XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; }
        internal override string DxfName => "DIMENSION";
        internal Point3d XLine1Point { get; set; }
        internal Point3d XLine2Point { get; set; }
        internal Point3d DimLinePoint { get; set; }
        internal override Point3d[] Defining { get => new[] { XLine1Point, XLine2Point, DimLinePoint }; set { XLine1Point = value[0]; XLine2Point = value[1]; DimLinePoint = value[2]; } }
    }

    public class RotatedDimension : Dimension
    {
        public RotatedDimension(double rotation, Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle) : base(dimText, dimStyle)
        { Rotation = rotation; XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; }
        internal override string DxfName => "DIMENSION";
        internal double Rotation { get; set; }
        internal Point3d XLine1Point { get; set; }
        internal Point3d XLine2Point { get; set; }
        internal Point3d DimLinePoint { get; set; }
        internal override Point3d[] Defining { get => new[] { XLine1Point, XLine2Point, DimLinePoint }; set { XLine1Point = value[0]; XLine2Point = value[1]; DimLinePoint = value[2]; } }
    }

    public class RadialDimension : Dimension
    {
        public RadialDimension(Point3d center, Point3d chordPoint, double leaderLength, string dimText, ObjectId dimStyle) : base(dimText, dimStyle)
        { Center = center; ChordPoint = chordPoint; LeaderLength = leaderLength; }
        internal override string DxfName => "DIMENSION";
        internal Point3d Center { get; set; }
        internal Point3d ChordPoint { get; set; }
        internal double LeaderLength { get; set; }
        internal override Point3d[] Defining { get => new[] { Center, ChordPoint }; set { Center = value[0]; ChordPoint = value[1]; } }
    }

    public class DiametricDimension : Dimension
    {
        public DiametricDimension(Point3d chordPoint, Point3d farChordPoint, double leaderLength, string dimText, ObjectId dimStyle) : base(dimText, dimStyle)
        { ChordPoint = chordPoint; FarChordPoint = farChordPoint; LeaderLength = leaderLength; }
        internal override string DxfName => "DIMENSION";
        internal Point3d ChordPoint { get; set; }
        internal Point3d FarChordPoint { get; set; }
        internal double LeaderLength { get; set; }
        internal override Point3d[] Defining { get => new[] { ChordPoint, FarChordPoint }; set { ChordPoint = value[0]; FarChordPoint = value[1]; } }
    }

    public class Point3AngularDimension : Dimension
    {
        public Point3AngularDimension(Point3d centerPoint, Point3d xLine1Point, Point3d xLine2Point, Point3d arcPoint, string dimText, ObjectId dimStyle) : base(dimText, dimStyle)
        { CenterPoint = centerPoint; XLine1Point = xLine1Point; XLine2Point = xLine2Point; ArcPoint = arcPoint; }
        internal override string DxfName => "DIMENSION";
        internal Point3d CenterPoint { get; set; }
        internal Point3d XLine1Point { get; set; }
        internal Point3d XLine2Point { get; set; }
        internal Point3d ArcPoint { get; set; }
        internal override Point3d[] Defining { get => new[] { XLine1Point, CenterPoint, XLine2Point, ArcPoint }; set { XLine1Point = value[0]; CenterPoint = value[1]; XLine2Point = value[2]; ArcPoint = value[3]; } }
    }
}
