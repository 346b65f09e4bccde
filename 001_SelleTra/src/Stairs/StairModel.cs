/*
 * Builds a stair model from closed plan polylines, one per tread, and later turns those polylines
 * into blocks that stay linked to the model. Creation validates cloned copies of the selected
 * polylines, orders them by tracing from a picked vertex and direction, and derives tread
 * boundaries, base level and floor height from their elevations. AssignLandings then sets landing
 * flags, either from a fresh selection of the source polylines or by picking outlines inside
 * blocks built earlier. BuildLiveBlocks consumes the pending sources recorded at creation, checks
 * that each original polyline is unchanged, replaces it with a block and records the result in an
 * XML element that later calls read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using App.FieldReset;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SelleTra;
using UiText;

namespace Stairs
{
    internal sealed partial class StairModel
    {
        /// <summary>
        /// XML record of the blocks built from the sources, with one child element per tread in
        /// tread order; null until BuildLiveBlocks runs, and HasLiveSources tests exactly that.
        /// </summary>
        private XElement liveSources;
        internal bool LiveBlocksRequested, GroupSourcesRequested;
        internal bool PolylineSource, StructuralSource, StructuralLevels, NosingBoundaries;
        internal double FloorHeight;
        /// <summary>
        /// Elevation of each tread's source polyline, indexed like treads; null when the model did
        /// not come from a selection.
        /// </summary>
        private double[] sourceZ;
        internal bool StructuralGeometry, SourceConfirmed;
        private StairModel structureOriginal;
        internal double Base;
        /// <summary>
        /// Distance used by PathMath.TraceLoop when matching polylines to each other.
        /// </summary>
        private const double Tolerance = 0.1;

        internal static StairModel Create(Editor editor, Database database)
        {
            // A cancelled prompt returns null, the kO keyword goes to PickStairPolylines, and any
            // other answer, including Enter, goes to CreateFromSelection.
            var options = new PromptKeywordOptions(StringTable.kn()) { AllowNone = true };
            options.Keywords.Add(StringTable.GetString745()); options.Keywords.Add(StringTable.kO());
            PromptResult result = editor.GetKeywords(options);
            if (result.Status == PromptStatus.Cancel) return null;
            return result.StringResult == StringTable.kO() ? PickStairPolylines(editor, database) : CreateFromSelection(editor, database);
        }

        /// <summary>
        /// Changes the polyline it is given, so callers pass a clone and not the drawing's entity.
        /// </summary>
        private static void ValidatePolyline(Polyline polyline)
        {
            // Rejects fewer than four vertices or a normal that is not +Z.
            if (polyline.NumberOfVertices < 4 || Math.Abs(polyline.Normal.Z - 1) > 1e-5) throw new ArgumentException(StringTable.ko());
            if (!polyline.Closed)
            {
                // An open polyline whose last vertex repeats the first loses that duplicate before
                // closing, so the closed shape has no zero-length edge.
                if (polyline.GetPoint3dAt(0).DistanceTo(polyline.GetPoint3dAt(polyline.NumberOfVertices - 1)) < 1e-6)
                    polyline.RemoveVertexAt(polyline.NumberOfVertices - 1);
                // The closing edge is made straight.
                polyline.SetBulgeAt(polyline.NumberOfVertices - 1, 0);
                polyline.Closed = true;
            }
            // Checked again because removing the duplicate vertex can leave only three.
            if (polyline.NumberOfVertices < 4) throw new ArgumentException(StringTable.kP());
            // A closed outline whose region area is below 1e-3 counts as degenerate.
            using (Region region = RailSolidBuilder.RegionOf(polyline))
                if (region.Area < 1e-3) throw new ArgumentException(StringTable.kp());
        }

        private static StairModel CreateFromSelection(Editor editor, Database database)
        {
            PromptSelectionResult selection = editor.GetSelection(new PromptSelectionOptions { MessageForAdding = StringTable.kQ() }, new SelectionFilter(new[] { new TypedValue(0, StringTable.kq()) }));
            if (selection.Status != PromptStatus.OK) return null;
            // Duplicate ids are dropped, and then 2 to 500 polylines are required.
            ObjectId[] ids = selection.Value.GetObjectIds().Distinct().ToArray();
            if (ids.Length < 2 || ids.Length > 500) throw new ArgumentException(StringTable.kR());
            var model = new StairModel { PolylineSource = true, NosingBoundaries = true, StructuralGeometry = true };
            var polylines = new List<Polyline>(); var signatures = new List<string>();
            try
            {
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        // Clones are used so validation can close or trim them without touching
                        // the drawing, and so they stay usable after the transaction ends. The
                        // signature is taken before validation, so it matches the unmodified
                        // original that BuildLiveBlocks compares it against.
                        var polyline = (Polyline)((Polyline)transaction.GetObject(id, OpenMode.ForRead)).Clone(); polylines.Add(polyline);
                        signatures.Add(SurveyPolylineHelpers.PolylineSignature(polyline));
                        ValidatePolyline(polyline);
                    }
                }
                PromptEntityResult picked = editor.GetEntity(StringTable.kr());
                if (picked.Status != PromptStatus.OK) return null;
                // The picked entity must be one of the selected polylines; its index also serves
                // as the clone's index.
                int pickedIndex = Array.IndexOf(ids, picked.ObjectId);
                if (pickedIndex < 0) throw new ArgumentException(StringTable.kS());
                Polyline pickedPolyline = polylines[pickedIndex];
                int vertex = PromptVertexIndex(editor, pickedPolyline, StringTable.ks());
                Point2d direction = ToPoint2d(PromptPoint(editor, StringTable.kT()));
                Point2d nextVertex = ToPoint2d(pickedPolyline.GetPoint3dAt((vertex + 1) % pickedPolyline.NumberOfVertices));
                // The walk runs toward the next vertex when the direction point is closer to it
                // than to the picked vertex.
                bool towardNext = direction.GetDistanceTo(nextVertex) < direction.GetDistanceTo(ToPoint2d(pickedPolyline.GetPoint3dAt(vertex)));
                // Returns the traced polylines in stair order, each with its front and rear vertex
                // and which side is inner.
                PathMath.PathLink[] links = PathMath.TraceLoop(polylines.Select(p => new PathMath.PolylineInput(p)).ToArray(), pickedIndex, vertex, towardNext, Tolerance);
                var sourceIds = new List<ObjectId>();
                var elevations = new List<double>();
                foreach (PathMath.PathLink link in links)
                {
                    var reader = new PolylineVertexSource { Polyline = polylines[link.Index] };
                    // The two sides between the link's front and rear vertices, gathered from the
                    // vertex after Front to Rear and from the vertex after Rear to Front. The
                    // second side is reversed, and InnerA decides which side is inner.
                    var firstPath = CollectBoundary(reader.Polyline, (link.Front + 1) % reader.Polyline.NumberOfVertices, link.Rear);
                    var secondPath = ReversePath(CollectBoundary(reader.Polyline, (link.Rear + 1) % reader.Polyline.NumberOfVertices, link.Front));
                    var tread = new Tread { Inner = link.InnerA ? firstPath : secondPath, Outer = link.InnerA ? secondPath : firstPath };
                    // FullInner and FullOuter keep the unsplit sides, because the loop below trims
                    // Inner and Outer, and BuildLiveBlocks falls back to these full sides.
                    tread.FullInner = tread.Inner.Select(c => c).ToList();
                    tread.FullOuter = tread.Outer.Select(p => new PathPoint(p.Point, p.Bulge)).ToList();
                    ValidateTread(tread, model.Count + 1);
                    model.treads.Add(tread);
                    // Stores everything BuildLiveBlocks needs later, because the clones are
                    // disposed when this method ends.
                    model.pendingSources.Add(new PendingSource { Original = ids[link.Index], OriginalSignature = signatures[link.Index], Elevation = reader.Polyline.Elevation, Front = link.Front, Rear = link.Rear, InnerA = link.InnerA, Vertices = Enumerable.Range(0, reader.Polyline.NumberOfVertices).Select(reader.GetVertex).ToList() });
                    sourceIds.Add(ids[link.Index]); elevations.Add(reader.Polyline.Elevation);
                }
                // Every tread except the last is cut where the next tread's inner and outer sides
                // begin.
                for (int index = 0; index < model.Count - 1; index++)
                {
                    Tread current = model.treads[index], following = model.treads[index + 1];
                    current.Inner = SplitBoundaryAtPoint(current.FullInner, following.Inner[0].Point, index + 1, StringTable.kt());
                    current.Outer = SplitBoundaryAtPoint(current.FullOuter, following.Outer[0].Point, index + 1, StringTable.kU());
                }
                model.sourceZ = elevations.ToArray();
                // Level mode 0 uses the polyline elevations as stations. Otherwise the base is 0
                // and the floor height is a fixed multiple of the tread count.
                model.LevelMode = StationMath.IsValidStations(model.sourceZ, model.Count) ? 0 : 1;
                // Base lies one rise below the first tread and floor height one rise above the
                // last. Example: elevations 100, 270, 440 give Base = 100 - 170 = -70 and
                // FloorHeight = 440 + 70 + 170 = 680.
                model.Base = model.LevelMode == 0 ? elevations[0] - (elevations[1] - elevations[0]) : 0;
                model.FloorHeight = model.LevelMode == 0 ? elevations.Last() - model.Base + elevations.Last() - elevations[elevations.Count - 2] : (model.Count + 1) * 170;
                if (!model.AssignLandings(editor, database, sourceIds.ToArray())) return null;
                if (!model.EditSettings()) return null;
                editor.WriteMessage(StringTable.ku() + model.Count + StringTable.kV());
                return model;
            }
            finally { foreach (Polyline polyline in polylines) polyline.Dispose(); }
        }

        internal bool AssignLandings(Editor editor, Database database, ObjectId[] sourceIds)
        {
            // Tread indices that IsLandingAt flags, offered as suggestions and shown to the user
            // one-based.
            var suggested = Enumerable.Range(0, Count).Where(IsLandingAt).ToArray();
            editor.WriteMessage(StringTable.kv() + LandingThreshold.ToString(StringTable.GetString346()) + StringTable.kW() + (suggested.Length == 0 ? StringTable.kX() : string.Join(StringTable.kw(), suggested.Select(index => (index + 1).ToString(StringTable.fg())).ToArray())) + StringTable.kx());
            // The default keyword depends on whether any landing was suggested.
            string defaultChoice = suggested.Length != 0 ? StringTable.ky() : StringTable.kY();
            var options = new PromptKeywordOptions(StringTable.kZ() + defaultChoice + StringTable.kz()) { AllowNone = true };
            foreach (string keyword in new[] { StringTable.GetString820(), StringTable.ky(), StringTable.kY(), StringTable.LA() }) options.Keywords.Add(keyword);
            PromptResult result = editor.GetKeywords(options);
            if (result.Status == PromptStatus.Cancel) return false;
            string choice = string.IsNullOrEmpty(result.StringResult) ? defaultChoice : result.StringResult;
            // LA leaves the existing Landing flags alone. Every other answer rebuilds the whole
            // set, and an answer that adds nothing clears all flags.
            if (choice == StringTable.LA()) return true;
            var landings = new HashSet<int>();
            if (choice == StringTable.ky()) foreach (int index in suggested) landings.Add(index);
            if (choice == StringTable.GetString820())
            {
                // A non-null sourceIds means the creation path, where each tread is matched by the
                // position of its polyline id. A null one means matching against the blocks
                // already built.
                if (sourceIds != null)
                {
                    PromptSelectionResult selection = editor.GetSelection(new PromptSelectionOptions { MessageForAdding = StringTable.La() }, new SelectionFilter(new[] { new TypedValue(0, StringTable.kq()) }));
                    // Cancel aborts, while an empty selection (status None) just assigns no
                    // landings.
                    if (selection.Status == PromptStatus.Cancel) return false;
                    if (selection.Status == PromptStatus.OK)
                        foreach (ObjectId id in selection.Value.GetObjectIds())
                        {
                            int index = Array.IndexOf(sourceIds, id);
                            // Selecting a polyline that is not one of the stair sources throws.
                            if (index < 0) throw new ArgumentException(StringTable.LB());
                            landings.Add(index);
                        }
                }
                else
                {
                    if (!HasLiveSources) throw new ArgumentException(StringTable.Lb());
                    // Repeats until the user presses Enter (None). Any other status that is not OK
                    // aborts.
                    for (; ; )
                    {
                        var matcher = new ContainerMatcher();
                        var nestedOptions = new PromptNestedEntityOptions(StringTable.LC()) { AllowNone = true };
                        matcher.NestedResult = editor.GetNestedEntity(nestedOptions);
                        if (matcher.NestedResult.Status == PromptStatus.None) break;
                        if (matcher.NestedResult.Status != PromptStatus.OK) return false;
                        using (Transaction transaction = database.TransactionManager.StartTransaction())
                        {
                            DBObject picked = transaction.GetObject(matcher.NestedResult.ObjectId, OpenMode.ForRead);
                            // Reads the token that BuildLiveBlocks stored on each outline and
                            // block reference, and ContainerMatcher compares it with each source
                            // element.
                            matcher.token = Persistence.Get(transaction, picked, StringTable.Lc());
                            // The position of the element in liveSources is the tread index,
                            // because the elements were written in tread order.
                            int index = Array.FindIndex(liveSources.Elements(StringTable.LD()).ToArray(), matcher.MatchesContainer);
                            if (index < 0) throw new ArgumentException(StringTable.Ld());
                            landings.Add(index);
                        }
                    }
                }
            }
            for (int index = 0; index < Count; index++) treads[index].Landing = landings.Contains(index);
            return true;
        }

        /// <summary>
        /// True only when the recorded sources carry the grouped-layout attribute value.
        /// </summary>
        internal bool HasGroupedSources => HasLiveSources && (string)liveSources.Attribute(StringTable.GetString1043()) == StringTable.LE();
        internal void GroupSources() { GroupSourcesRequested = true; UseGroupedBlocks = true; }
        internal bool HasLiveSources => liveSources != null;
        internal bool LiveBlocksPlanned => HasLiveSources || LiveBlocksRequested || pendingSources.Count > 0;
        /// <summary>
        /// Gathers the two handle strings that BuildLiveBlocks writes on each source element, or
        /// returns an empty set when nothing has been built.
        /// </summary>
        internal HashSet<string> GetSourceNames() => new HashSet<string>(liveSources == null ? Enumerable.Empty<string>() : liveSources.Elements(StringTable.LD()).SelectMany(element => new[] { (string)element.Attribute(StringTable.Li()), (string)element.Attribute(StringTable.LJ()) }));
        internal void BoundarySpan() => LiveBlocksRequested = true;
        internal void BuildLiveBlocks(Database database, Transaction transaction, string name)
        {
            // Only models built from polylines get source blocks.
            if (!PolylineSource) return;
            if (HasLiveSources)
            {
                // Blocks that already exist are rebuilt only to switch to the grouped layout when
                // that was requested and has not been done.
                if (GroupSourcesRequested && !HasGroupedSources) RebuildSources(database, transaction, name);
                return;
            }
            if (!LiveBlocksRequested && pendingSources.Count == 0) return;
            // Without pending sources, such as when a block was requested for a model not made
            // from a selection, each tread becomes an outline of the full inner side followed by
            // the reversed outer side. Example: 3 inner and 3 outer points give 6 vertices, with
            // Front = 5 and Rear = 2.
            if (pendingSources.Count == 0)
                for (int index = 0; index < Count; index++)
                {
                    Tread tread = treads[index];
                    var inner = tread.FullInner ?? tread.Inner;
                    var outer = tread.FullOuter ?? tread.Outer;
                    var vertices = inner.Concat(ReversePath(outer)).Select(c => c).ToList();
                    pendingSources.Add(new PendingSource { Vertices = vertices, Elevation = sourceZ == null ? 0 : sourceZ[index], Front = vertices.Count - 1, Rear = inner.Count - 1, InnerA = true });
                }
            // There must be exactly one pending source per tread.
            if (pendingSources.Count != Count) throw new ArgumentException(StringTable.Le());
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
            var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            // The layer holding the references is made non-plottable.
            Persistence.Layer(database, transaction, StringTable.LF(), false);
            ((LayerTableRecord)transaction.GetObject(((LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead))[StringTable.LF()], OpenMode.ForWrite)).IsPlottable = false;
            var sources = new XElement(StringTable.Lf());
            if (UseGroupedBlocks) { BuildGroupedBlocks(database, transaction, name, blockTable, modelSpace); return; }
            for (int index = 0; index < Count; index++)
            {
                PendingSource source = pendingSources[index]; Polyline original = null;
                if (!source.Original.IsNull)
                {
                    // Fails if the original was erased, or its signature no longer matches the one
                    // taken at selection, meaning it was edited in the meantime.
                    if (!source.Original.IsValid || source.Original.IsErased) throw new ArgumentException(StringTable.LG() + (index + 1).ToString(CultureInfo.InvariantCulture) + StringTable.Lg());
                    original = transaction.GetObject(source.Original, OpenMode.ForRead) as Polyline;
                    if (original == null || SurveyPolylineHelpers.PolylineSignature(original) != source.OriginalSignature) throw new ArgumentException(StringTable.LG() + (index + 1).ToString(CultureInfo.InvariantCulture) + StringTable.LH());
                }
                string token = name + StringTable.GetString827() + (index + 1).ToString(CultureInfo.InvariantCulture);
                string blockName = StringTable.Lh() + name.Substring(0, 8) + StringTable.GetCachedString623() + (index + 1).ToString(StringTable.LI());
                // A name that already exists gets a random suffix from a new Guid.
                if (blockTable.Has(blockName)) blockName = blockName + StringTable.GetCachedString623() + Guid.NewGuid().ToString(StringTable.GetString64()).Substring(0, 6);
                var block = new BlockTableRecord { Name = blockName };
                blockTable.Add(block); transaction.AddNewlyCreatedDBObject(block, true);
                Polyline outline = CreatePolyline(source.Vertices, source.Elevation, true);
                // The outline is moved so its start point sits at the block origin, and the
                // reference is inserted at that start point, so the block appears where the
                // polyline was.
                Point3d insertion = outline.StartPoint; outline.TransformBy(Matrix3d.Displacement(Point3d.Origin - insertion));
                // Colour index 0 is ByBlock, so the outline takes its colour from the reference.
                outline.Layer = StringTable.GetString47(); outline.ColorIndex = 0; block.AppendEntity(outline); transaction.AddNewlyCreatedDBObject(outline, true);
                Persistence.Set(transaction, outline, StringTable.Lc(), token);
                var br = new BlockReference(insertion, block.ObjectId) { Layer = StringTable.LF() }; var reference = br;
                modelSpace.AppendEntity(reference); transaction.AddNewlyCreatedDBObject(reference, true); Persistence.Set(transaction, reference, StringTable.Lc(), token);
                // A clone moved into world position by the reference transform supplies the
                // recorded winding and signature in drawing coordinates. The recorded vertex count
                // comes from the untransformed outline.
                using (var placed = (Polyline)outline.Clone()) { placed.TransformBy(reference.BlockTransform); sources.Add(new XElement(StringTable.LD(), new XAttribute(StringTable.Li(), reference.Handle.ToString()), new XAttribute(StringTable.LJ(), block.Handle.ToString()), new XAttribute(StringTable.Lj(), token), new XAttribute(StringTable.LK(), source.Front), new XAttribute(StringTable.Lk(), source.Rear), new XAttribute(StringTable.LL(), source.InnerA), new XAttribute(StringTable.Ll(), outline.NumberOfVertices), new XAttribute(StringTable.LM(), SurveyPolylineHelpers.GetWindingDirection(placed)), new XAttribute(StringTable.Lm(), SurveyPolylineHelpers.PolylineSignature(placed)))); }
                // Reopened for write with forceOpenOnLockedLayer set, so the original can be
                // erased even on a locked layer. This happens only after its replacement block
                // exists.
                if (original != null) { transaction.GetObject(original.ObjectId, OpenMode.ForWrite, false, true); original.Erase(); }
            }
            liveSources = sources;
        }
        private void BuildGroupedBlocks(Database database, Transaction transaction, string name, BlockTable blockTable, BlockTableRecord modelSpace)
        {
            // Checks the originals the same way as the per-tread path, but leaves the outlines in
            // world position and records no handles or signature. BuildSourceBlock receives all
            // outlines and elements together and returns the new liveSources.
            var outlines = new List<Polyline>(); var originals = new List<Polyline>(); var elements = new List<XElement>();
            try
            {
                for (int index = 0; index < Count; index++)
                {
                    PendingSource source = pendingSources[index]; Polyline outline, original;
                    if (!source.Original.IsNull)
                    {
                        if (!source.Original.IsValid || source.Original.IsErased) throw new ArgumentException(StringTable.LG() + (index + 1) + StringTable.Lg());
                        original = transaction.GetObject(source.Original, OpenMode.ForRead) as Polyline;
                        if (original == null || SurveyPolylineHelpers.PolylineSignature(original) != source.OriginalSignature) throw new ArgumentException(StringTable.LG() + (index + 1) + StringTable.LH());
                        originals.Add(original);
                    }
                    outline = CreatePolyline(source.Vertices, source.Elevation, true);
                    outlines.Add(outline);
                    elements.Add(new XElement(StringTable.LD(),
                        new XAttribute(StringTable.Lj(), name + StringTable.GetString827() + (index + 1)),
                        new XAttribute(StringTable.LK(), source.Front),
                        new XAttribute(StringTable.Lk(), source.Rear),
                        new XAttribute(StringTable.LL(), source.InnerA),
                        new XAttribute(StringTable.Ll(), outline.NumberOfVertices),
                        new XAttribute(StringTable.LM(), SurveyPolylineHelpers.GetWindingDirection(outline))));
                }
                liveSources = BuildSourceBlock(database, transaction, name, blockTable, modelSpace, outlines, elements);
                // Originals are erased only after BuildSourceBlock has returned.
                foreach (Polyline original in originals) { transaction.GetObject(original.ObjectId, OpenMode.ForWrite, false, true); original.Erase(); }
            }
            finally { foreach (Polyline outline in outlines) outline.Dispose(); }
        }

        /// <summary>Reads a source polyline's vertices as path points.</summary>
        sealed class PolylineVertexSource
        {
            internal Polyline Polyline;
            internal PathPoint GetVertex(int index) => new PathPoint(Polyline.GetPoint2dAt(index), Polyline.GetBulgeAt(index));
        }

        /// <summary>Whether a recorded source entry is the one whose outline was picked, by the token stored on that outline.</summary>
        sealed class ContainerMatcher
        {
            internal PromptNestedEntityResult NestedResult;
            internal string token;
            /// <summary>
            /// A null token matches no element. The method is the predicate passed to
            /// Array.FindIndex over the source elements.
            /// </summary>
            internal bool MatchesContainer(XElement source) => token != null && (string)source.Attribute(StringTable.Lj()) == token;
        }
    }
}
