/*
 * Builds steel tread blank solids in AutoCAD from a closed plan outline, joins consecutive blanks
 * with shared drilled holes, and turns each finished blank into XML and a flat DXF layout.
 * BuildStep extrudes the outline down by the plate thickness, trims a strip off the front and
 * optional rear edges, and unites bent flanges there. It then records the solid's geometry in a
 * weak table keyed by the solid. ConnectSteps reads that table to pair steps of each run and adds
 * hole records to the same lists. SaveStepData writes one step to XML on the entity and drops its
 * table entry, so it must run after ConnectSteps; ExportDrawing later rebuilds a rectangle,
 * circles and lines from that XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using IxteRo;
using SelleTra;

namespace Licensing
{
    static class StairBuilder
    {
        internal const string Tag = "WELROZOSteelTreadBlank";

        /// <summary>
        /// Keys are held weakly, so an entry lives only as long as its entity; the value's Solid
        /// points back at the key, which this table tolerates without keeping the entity alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Entity, BuiltStep> Built = new ConditionalWeakTable<Entity, BuiltStep>();

        /// <summary>
        /// Each point's X and Y become a vertex and its Z becomes that vertex's bulge, so
        /// (0,0,0),(10,0,1) makes the segment leaving the second vertex a half circle; the polyline
        /// is closed back to the first point.
        /// </summary>
        internal static Polyline BuildOutline(IEnumerable<Point3D> points)
        {
            Polyline outline = new Polyline();
            foreach (var point in points) outline.AddVertexAt(outline.NumberOfVertices, new Point2d(point.X, point.Y), point.Z, 0, 0);
            outline.Closed = true;
            return outline;
        }

        /// <summary>
        /// The region is disposed here, but the returned solid belongs to the caller; if extrusion
        /// fails the half-built solid is disposed before the exception propagates.
        /// </summary>
        static Solid3d Extrude(Polyline outline, Vector3d path)
        {
            using var region = SectionInfills.RegionOf(outline);
            var solid = new Solid3d();
            try { solid.CreateExtrudedSolid(region, path, new SweepOptions()); return solid; }
            catch { solid.Dispose(); throw; }
        }

        /// <summary>
        /// Returns the horizontal unit vector perpendicular to start→end, flipped toward the side
        /// holding toward. Example: edge (0,0)→(10,0) gives X×Z = (0,-1,0); toward (0,5) has dot
        /// -5, so (0,1,0) is returned.
        /// </summary>
        static Vector3d SideNormal(Point3d start, Point3d end, Point3d toward)
        {
            Vector3d normal;
            normal = (end - start).GetNormal().CrossProduct(Vector3d.ZAxis);
            return normal.DotProduct(toward - start) < 0 ? -normal : normal;
        }

        /// <summary>
        /// Works on a clone so the caller's outline keeps its own elevation; the prism runs upward
        /// from elevation by height.
        /// </summary>
        static Solid3d ExtrudeAt(Polyline outline, double elevation, double height)
        {
            using var copy = (Polyline)outline.Clone();
            copy.Elevation = elevation;
            return Extrude(copy, Vector3d.ZAxis * height);
        }

        /// <summary>
        /// Intersects the solid with a huge box whose near face lies offset inside the edge,
        /// cutting off the strip of that width along the edge. The box is thickness+2 tall and
        /// centred on the plate's mid-depth, so it overhangs the plate by 1 above and below.
        /// Example: BendRadius 2 and Thickness 3 give offset 5, so 5 is removed from the edge.
        /// </summary>
        static void TrimAlongEdge(Solid3d solid, Point3d start, Point3d end, Vector3d normal, double offset, double size, double elevation, double thickness)
        {
            // Taking normal×Z as the box's X axis makes (along, normal, Z) right-handed, so the
            // alignment below rotates the box without mirroring it.
            Vector3d along = normal.CrossProduct(Vector3d.ZAxis);
            Point3d center = start + (end - start) / 2 + normal * (size / 2 + offset);
            center = new Point3d(center.X, center.Y, elevation - (thickness / 2));
            using var box = new Solid3d();
            box.CreateBox(size, size, thickness + 2);
            box.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, center, along, normal, Vector3d.ZAxis));
            solid.BooleanOperation(BooleanOperationType.BoolIntersect, box);
        }

        /// <summary>
        /// Sweeps a corner profile from TrayModel.BuildCornerPath along the edge and unites it with
        /// the plate. The profile's X axis points into the plate and its Y axis points up or down.
        /// It starts margin before the edge and runs margin past its end. Intersecting with an
        /// outline prism margin above and below elevation trims the sweep's ends to the outline's
        /// plan shape before the union.
        /// </summary>
        static void AddBend(Solid3d solid, Polyline outline, Point3d start, Point3d end, Vector3d normal, bool down, double radius, double thickness, double length, double elevation, double margin)
        {
            Vector3d along = (end - start).GetNormal();
            Vector3d up = down ? -Vector3d.ZAxis : Vector3d.ZAxis;
            // A downward bend starts at the top face (elevation), an upward one at the bottom face
            // (elevation − thickness).
            Point3d origin = new Point3d(start.X, start.Y, elevation - (down ? 0 : thickness)) - along * margin;
            using var profile = BuildOutline(TrayModel.BuildCornerPath(radius + thickness, thickness, down ? length : length + thickness));
            profile.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, origin, normal, up, normal.CrossProduct(up)));
            using var bend = Extrude(profile, along * ((end - start).Length + (2 * margin)));
            using var clip = ExtrudeAt(outline, elevation - margin, margin * 2);
            bend.BooleanOperation(BooleanOperationType.BoolIntersect, clip);
            solid.BooleanOperation(BooleanOperationType.BoolUnite, bend);
        }

        /// <summary>
        /// On success the blank, any tray and cleats, and a copy of the outline are appended to
        /// entities with matching labels, and the blank is recorded in Built. On any exception the
        /// unfinished blank is disposed by the finally block.
        /// </summary>
        internal static void BuildStep(object settings, Polyline outline, Point3d frontStart, Point3d frontEnd, Point3d rearStart, Point3d rearEnd, double rise, string run, bool first, bool last, List<Entity> entities, List<string> labels, string cleatName = "", bool cleatFlag = false, bool hasRear = true)
        {
            ProfileDimensions dims = TrayModel.ReadSettings(settings);
            // The normal points from the front edge toward the rear start, and depth is the rear
            // start's distance along it: front (0,0)→(1000,0) with rear start (3,250) gives normal
            // (0,1,0) and depth 250.
            var normal = SideNormal(frontStart, frontEnd, rearStart);
            double depth = System.Math.Abs((rearStart - frontStart).DotProduct(normal));
            double elevation = outline.Elevation;
            dims.ValidateProfile(depth, rise, hasRear);
            // Four times the outline's diagonal plus the flange lengths and 100 makes the trim
            // boxes and bend margins reach well past every part of the blank.
            double size = (outline.GeometricExtents.MaxPoint - outline.GeometricExtents.MinPoint).Length * 4 + dims.RearOffset(rise) + dims.Drop + 100;
            // Extruding along −Z puts the top face at the outline's elevation and the bottom at
            // elevation − thickness.
            Solid3d solid = Extrude(outline, -Vector3d.ZAxis * dims.Thickness);
            try
            {
                TrimAlongEdge(solid, frontStart, frontEnd, normal, dims.BendRadius + dims.Thickness, size, elevation, dims.Thickness);
                if (hasRear) TrimAlongEdge(solid, rearStart, rearEnd, SideNormal(rearStart, rearEnd, frontStart), dims.BendRadius + dims.Thickness, size, elevation, dims.Thickness);
                // The front flange turns down only for Kind 4; its length is Front for Kind 3 and
                // Drop otherwise.
                AddBend(solid, outline, frontStart, frontEnd, normal, dims.Kind == 4, dims.BendRadius, dims.Thickness, dims.Kind == 3 ? dims.Front : dims.Drop, elevation, size);
                // The rear flange uses the normal pointing back toward the front and always turns
                // up, with length RearOffset(rise).
                if (hasRear) AddBend(solid, outline, rearStart, rearEnd, SideNormal(rearStart, rearEnd, frontStart), false, dims.BendRadius, dims.Thickness, dims.RearOffset(rise), elevation, size);
                if (solid.MassProperties.Volume <= 0.001) throw new ArgumentException("Rail solid is empty.");

                bool rectangle;
                // A rectangle needs four straight segments, front and rear edges parallel in
                // either direction, equal lengths within 0.001, and the rear start square off the
                // front start. Example: front (0,0)→(1000,0), rear (0,250)→(1000,250) passes; a
                // rear start at (5,250) projects 5 along the front and fails.
                if (outline.NumberOfVertices == 4 && Enumerable.Range(0, 4).All(index => System.Math.Abs(outline.GetBulgeAt(index)) < 1e-10))
                {
                    var across = (frontEnd - frontStart).GetNormal();
                    if (System.Math.Abs(across.DotProduct((rearEnd - rearStart).GetNormal())) > 0.9999999999 && System.Math.Abs((frontEnd - frontStart).Length - (rearEnd - rearStart).Length) < 0.001 && System.Math.Abs((rearStart - frontStart).DotProduct((frontEnd - frontStart).GetNormal())) < 0.001) rectangle = true;
                    else rectangle = false;
                } else rectangle = false;
                bool isRectangle = rectangle;

                List<double[]> front, rear;
                if (dims.Kind == 3 && !dims.None && TrayModel.GetFieldBool(settings, "WELROZOSteelChestTray"))
                {
                    // The tray prism rises TrayDepth from the top face, and a clone of the blank
                    // is subtracted so the blank itself is not used as an operand.
                    Solid3d tray = ExtrudeAt(outline, elevation, dims.TrayDepth);
                    try
                    {
                        using (var copy = (Solid3d)solid.Clone()) tray.BooleanOperation(BooleanOperationType.BoolSubtract, copy);
                        if (tray.MassProperties.Volume <= 0.001) throw new ArgumentException("Auto-tray solid is empty.");
                        entities.Add(tray);
                        labels.Add("Auto-tray");
                        // Clearing the variable hands ownership to the entities list so the
                        // finally block does not dispose it.
                        tray = null;
                    }
                    finally { if (tray != null) tray.Dispose(); }
                }
                CleatBuilder.AddCleats(settings, outline, frontStart, frontEnd, normal, cleatName, cleatFlag, entities, labels);
                BoltHoleTool.SetSurface(solid, elevation, dims.Thickness);
                // These lists are stored by reference in the BuiltStep below, so holes
                // ConnectSteps adds later land in the same lists that SaveStepData reads.
                front = [];
                rear = [];
                StairBuilder2.BuildStairFlight(solid, outline, frontStart, frontEnd, rearStart, rearEnd, dims, rise, hasRear, front, rear);
                Built.Add(solid, new BuiltStep() { Solid = solid, Settings = dims, StartPoint = frontStart, EndPoint = frontEnd, TreadStart = rearStart, TreadEnd = rearEnd, BaseElevation = elevation, Rise = rise, Depth = depth, Width = (frontEnd - frontStart).Length, Run = run, First = first, Last = last, Rectangle = isRectangle, HasRear = hasRear, Front = front, Rear = rear });
                entities.Add(solid);
                labels.Add("Steel (blank)");
                // A clone is appended so the caller keeps ownership of the outline passed in.
                entities.Add((Polyline)outline.Clone());
                labels.Add("Blank boundary");
                solid = null;
            }
            finally { if (solid != null) solid.Dispose(); }
        }

        /// <summary>
        /// The circle sits half the length behind center, so the cutting cylinder spans length
        /// centred on center along axis.
        /// </summary>
        static void DrillHole(Solid3d solid, Point3d center, Vector3d axis, double radius, double length)
        {
            using var circle = new Circle(center - axis * (length / 2), axis, radius);
            using var region = SectionInfills.RegionOf(circle);
            using var cutter = new Solid3d();
            cutter.CreateExtrudedSolid(region, axis * length, new SweepOptions());
            solid.BooleanOperation(BooleanOperationType.BoolSubtract, cutter);
        }

        /// <summary>
        /// Bolt holes are punched first. Then, for each run, steps of Kind 4 are paired in the
        /// order they appear in entities. Each pair's alignment and gap are checked, and holes are
        /// drilled through both plates at the midpoint of the gap.
        /// </summary>
        internal static void ConnectSteps(List<Entity> entities, List<string> labels, bool blankOnly)
        {
            BoltHoleTool.PunchBoltHoles(entities, labels);
            List<BuiltStep> steps = [];
            foreach (Entity entity in entities)
            {
                if (Built.TryGetValue(entity, out BuiltStep? step) && step.Settings.Kind == 4) steps.Add(step);
            }
            // GroupBy keeps each group's items in source order, so neighbours in a run follow the
            // entities list order.
            foreach (IGrouping<string, BuiltStep> group in steps.GroupBy(item => item.Run))
            {
                List<BuiltStep> run = [.. group];
                for (int index = 0; index + 1 < run.Count; index++)
                {
                    BuiltStep lower = run[index], upper = run[index + 1];
                    // A pair is joined only when the lower step is not marked last and the upper
                    // not marked first.
                    if (!lower.Last && !upper.First)
                    {
                        var normal = SideNormal(upper.StartPoint, upper.EndPoint, upper.TreadStart);
                        // The upper step's front normal (toward its rear) and the lower step's
                        // rear normal (toward its front) must be parallel within 1e-6.
                        if (System.Math.Abs(normal.DotProduct(SideNormal(lower.TreadStart, lower.TreadEnd, lower.StartPoint))) < 0.999999) throw new ArgumentException("Rail continuation must be collinear.");
                        double gap = (lower.TreadStart - upper.StartPoint).DotProduct(normal);
                        // The edges must be two plate thicknesses plus Gap apart within 0.1:
                        // Thickness 3 and Gap 2 need a gap of 8.
                        if (System.Math.Abs(gap - (2 * lower.Settings.Thickness + lower.Settings.Gap)) > 0.1) throw new ArgumentException("Rail continuation gap is wrong.");
                        double climb = upper.BaseElevation - lower.BaseElevation;
                        if (upper.Settings.Count != 0)
                        {
                            lower.Settings.ValidateHole(climb, lower.Settings.RearOffset(lower.Rise), upper.Settings.Drop);
                            var along = (upper.EndPoint - upper.StartPoint).GetNormal();
                            // The stations are the lower rear edge's projection onto the upper
                            // front edge, clipped to 0..width. Example: width 1000 and projections
                            // −20 and 980 give stations 0 and 980, a 980 span for HoleCenters.
                            double startStation = System.Math.Max(0, System.Math.Min((lower.TreadStart - upper.StartPoint).DotProduct(along), (lower.TreadEnd - upper.StartPoint).DotProduct(along)));
                            double endStation = System.Math.Min((upper.EndPoint - upper.StartPoint).Length, System.Math.Max((lower.TreadStart - upper.StartPoint).DotProduct(along), (lower.TreadEnd - upper.StartPoint).DotProduct(along)));
                            foreach (double offset in upper.Settings.HoleCenters(endStation - startStation))
                            {
                                double station = startStation + offset;
                                Point3d hole = upper.StartPoint + (along * station);
                                hole = new Point3d(hole.X, hole.Y, upper.BaseElevation - upper.Settings.HoleOffset());
                                double rearStation = (hole - lower.TreadStart).DotProduct((lower.TreadEnd - lower.TreadStart).GetNormal());
                                // Each hole must stay at least Edge from both ends of the lower
                                // rear edge, with 0.1 of slack.
                                if (rearStation < lower.Settings.Edge - 0.1 || rearStation > (lower.TreadEnd - lower.TreadStart).Length - lower.Settings.Edge + 0.1) throw new ArgumentException("Rail post or flat is too close to a side edge.");
                                // The cutter spans both plates and the gap, plus 10 beyond each
                                // outer face, centred midway between the edges.
                                double length = 2 * lower.Settings.Thickness + lower.Settings.Gap + 20;
                                Point3d center = hole + (normal * (gap / 2));
                                DrillHole(lower.Solid, center, normal, lower.Settings.Diameter / 2, length);
                                DrillHole(upper.Solid, center, normal, lower.Settings.Diameter / 2, length);
                                // The lower step records its station along its rear edge and
                                // height relative to its own base; the upper step records its
                                // front station and the hole offset.
                                lower.Rear.Add([rearStation, climb - upper.Settings.HoleOffset()]);
                                upper.Front.Add([station, upper.Settings.HoleOffset()]);
                            }
                        }
                    }
                }
            }
            if (blankOnly)
            {
                // The loop walks backwards so RemoveAt does not shift entries still to be visited;
                // matching entities are disposed and removed from both lists, keeping indexes
                // aligned.
                for (int index = entities.Count - 1; index >= 0; index--)
                {
                    string label = labels[index];
                    if (label == "Steel" || label == "Ramp backing") labels[index] = label.Replace("full", "blank");
                    else if (label.Contains("baseplate") || label.Contains("Base oversail") || label == "Supports" || label.Contains("brace")) { entities[index].Dispose(); entities.RemoveAt(index); labels.RemoveAt(index); }
                }
            }
        }

        /// <summary>
        /// Does nothing for an entity not in Built; after saving, the entry is removed, so a second
        /// call is a no-op.
        /// </summary>
        internal static void SaveStepData(Transaction transaction, Entity entity)
        {
            if (!Built.TryGetValue(entity, out BuiltStep? step)) return;
            // Without a rear, vertical is FrontStraight + Allowance + Depth − (BendRadius +
            // Thickness). With FrontStraight 40, Allowance 4, Depth 250, BendRadius 2 and
            // Thickness 3 that is 289; frontVertical is 42 and rearVertical 286.
            XElement data = new XElement("SteelTreadBlank",
                new XAttribute("rectangle", step.Rectangle),
                Route.DoubleAttribute("width", step.Width),
                Route.DoubleAttribute("depth", step.Depth),
                Route.DoubleAttribute("rise", step.Rise),
                Route.DoubleAttribute("treadThickness", step.Settings.Thickness),
                Route.DoubleAttribute("riserThickness", step.Settings.BendRadius),
                new XAttribute("hasRear", step.HasRear),
                Route.DoubleAttribute("vertical", step.HasRear ? step.Settings.StraightLength(step.Depth, step.Rise) : step.Settings.FrontStraight + step.Settings.Allowance + step.Depth - (step.Settings.BendRadius + step.Settings.Thickness)),
                Route.DoubleAttribute("frontVertical", step.Settings.FrontStraight + (step.Settings.Allowance / 2)),
                Route.DoubleAttribute("rearVertical", step.Settings.FrontStraight + step.Settings.Allowance + step.Depth - (2 * (step.Settings.BendRadius + step.Settings.Thickness)) + (step.Settings.Allowance / 2)),
                Route.DoubleAttribute("volume", step.Solid.MassProperties.Volume));
            // Each hole becomes a support element whose depth is its station along the edge and
            // whose vertical comes from the settings' conversion of the stored height.
            foreach (double[] hole in step.Front) data.Add(new XElement("support", Route.DoubleAttribute("depth", hole[0]), Route.DoubleAttribute("vertical", step.Settings.DropBelow(hole[1])), Route.DoubleAttribute("diameter", step.Settings.Diameter)));
            foreach (double[] hole in step.Rear) data.Add(new XElement("support", Route.DoubleAttribute("depth", hole[0]), Route.DoubleAttribute("vertical", step.Settings.StraightLengthAt(step.Depth, step.Rise, hole[1])), Route.DoubleAttribute("diameter", step.Settings.Diameter)));
            foreach (BoltHoleTool.HoleSpec bolt in BoltHoleTool.GetHoles(step.Solid))
            {
                Vector3d along = (step.EndPoint - step.StartPoint).GetNormal(), normal = SideNormal(step.StartPoint, step.EndPoint, step.TreadStart);
                // A bolt hole's depth is its projection on the front edge. Its vertical is
                // FrontStraight + Allowance plus its distance in from the front edge, minus
                // BendRadius + Thickness.
                data.Add(new XElement("support", Route.DoubleAttribute("depth", (bolt.Point - step.StartPoint).DotProduct(along)), Route.DoubleAttribute("vertical", step.Settings.FrontStraight + step.Settings.Allowance + (bolt.Point - step.StartPoint).DotProduct(normal) - (step.Settings.BendRadius + step.Settings.Thickness)), Route.DoubleAttribute("diameter", 2 * bolt.Radius)));
            }
            // DisableFormatting stores the XML as a single line without indentation.
            Persistence.Set(transaction, entity, "SteelTreadBlank", data.ToString(SaveOptions.DisableFormatting));
            Built.Remove(entity);
        }

        /// <summary>
        /// Reads XML from SaveStepData and writes a DXF of the flat blank. The rectangle is width
        /// by vertical from the origin, with a circle at each support's depth and vertical.
        /// Horizontal lines go at frontVertical and, unless hasRear is present and false,
        /// rearVertical. Cancelling the dialog writes nothing.
        /// </summary>
        internal static void ExportDrawing(string xml)
        {
            XElement data = XElement.Parse(xml);
            // Casting a missing rectangle attribute to bool throws, so XML without it is rejected
            // here as well.
            if (!(bool)data.Attribute("rectangle")) throw new ArgumentException("Blank DXF export is for rectangular steel treads.");
            using var dialog = new SaveFileDialog { Filter = "DXF (*.dxf)|*.dxf", FileName = "Steel tread blank.dxf", OverwritePrompt = true };
            if (dialog.ShowDialog() != DialogResult.OK) return;
            // The drawing is built in a separate in-memory database, not the open document.
            using var database = new Database(true, true);
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                double width = Workflow.ReadDouble(data, "width", 0), height = Workflow.ReadDouble(data, "vertical", 0);
                var outline = new Polyline();
                foreach (var corner in new[] { new Point2d(0, 0), new Point2d(width, 0), new Point2d(width, height), new Point2d(0, height) }) outline.AddVertexAt(outline.NumberOfVertices, corner, 0, 0, 0);
                outline.Closed = true;
                modelSpace.AppendEntity(outline);
                transaction.AddNewlyCreatedDBObject(outline, true);
                foreach (var support in data.Elements("support"))
                {
                    var circle = new Circle(new Point3d(Workflow.ReadDouble(support, "depth", 0), Workflow.ReadDouble(support, "vertical", 0), 0), Vector3d.ZAxis, Workflow.ReadDouble(support, "diameter", 0) / 2);
                    modelSpace.AppendEntity(circle);
                    transaction.AddNewlyCreatedDBObject(circle, true);
                }
                // The ROOF layer is set up before the lines below are assigned to it.
                Persistence.Layer(database, transaction, "ROOF", false);
                // XML without a hasRear attribute gets both lines.
                foreach (string key in data.Attribute("hasRear") != null && !(bool)data.Attribute("hasRear") ? new[] { "frontVertical" } : new[] { "frontVertical", "rearVertical" })
                {
                    var line = new Line(new Point3d(0, Workflow.ReadDouble(data, key, 0), 0), new Point3d(width, Workflow.ReadDouble(data, key, 0), 0)) { Layer = "ROOF" };
                    modelSpace.AppendEntity(line);
                    transaction.AddNewlyCreatedDBObject(line, true);
                }
                database.Insunits = UnitsValue.Millimeters;
                transaction.Commit();
            }
            database.DxfOut(dialog.FileName, 16, DwgVersion.AC1024);
        }

        /// <summary>
        /// Holds one blank's geometry between BuildStep, ConnectSteps and SaveStepData:
        /// StartPoint/EndPoint are the front edge, TreadStart/TreadEnd the rear edge, and
        /// Front/Rear hold [station, height] pairs for drilled holes.
        /// </summary>
        private sealed class BuiltStep
        {
            internal Solid3d Solid;
            internal ProfileDimensions Settings;
            internal Point3d StartPoint;
            internal Point3d EndPoint;
            internal Point3d TreadStart;
            internal Point3d TreadEnd;
            internal double BaseElevation;
            internal double Rise;
            internal double Depth;
            internal double Width;
            internal string Run;
            internal bool First;
            internal bool Last;
            internal bool Rectangle;
            internal bool HasRear = true;
            internal List<double[]> Front = [];
            internal List<double[]> Rear = [];
        }
    }
}
