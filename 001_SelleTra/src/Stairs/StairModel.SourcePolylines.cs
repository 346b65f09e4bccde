/*
 * Keeps a stair's treads tied to the closed polylines they were drawn from. PickStairPolylines
 * asks the user for polylines, front and rear edges, inner side and tread type, then builds treads
 * and pending source records. Source polylines live as copies inside a block: the block reference
 * and each copy are tagged with keys, and XML source elements record handles, keys and a geometry
 * signature. ResolveSourcePolyline reads a copy back in world coordinates, and RebuildSources uses
 * it to move every source into one fresh block. RefreshSources uses it to rebuild treads when a
 * signature changes. Both work on the shared liveSources, treads, sourceZ and Count state.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using UiText;
using System.Linq;
using System.Xml.Linq;

namespace Stairs
{
internal sealed partial class StairModel
{
    /// <summary>
    /// Names the block from the first 8 characters of groupId, so groupId must have at least 8
    /// characters. If that name is taken, it appends a separator and 6 characters of a new GUID.
    /// Polylines and sources are paired by index, and polylines[0].StartPoint becomes the insertion
    /// point.
    /// </summary>
    private XElement BuildSourceBlock(Database database, Transaction transaction, string groupId, BlockTable blockTable, BlockTableRecord modelSpace, System.Collections.Generic.List<Polyline> polylines, System.Collections.Generic.List<XElement> sources)
    { string blockName = StringTable.SourceBlockPrefix() + groupId.Substring(0, 8); if (blockTable.Has(blockName)) blockName += StringTable.GetCachedString623() + System.Guid.NewGuid().ToString(StringTable.GetString64()).Substring(0, 6);var definition = new BlockTableRecord(); definition.Name = blockName; blockTable.Add(definition); transaction.AddNewlyCreatedDBObject(definition, true); var origin = polylines[0].StartPoint;
        // The reference is tagged with groupId under the source key, which ResolveSourcePolyline
        // later compares against the source element's name.
        var reference = new BlockReference(origin, definition.ObjectId); reference.Layer = StringTable.SourceLayer(); modelSpace.AppendEntity(reference); transaction.AddNewlyCreatedDBObject(reference, true); SelleTra.Persistence.Set(transaction, reference, StringTable.SourceIdKey(), groupId);
        var result = new XElement(StringTable.SourcesElement(),new XAttribute(StringTable.GetString1043(),StringTable.SourcesFormat()));
        // Each copy is moved by (origin to zero) so the definition holds local geometry, and
        // colour 0 makes it follow the reference. It is tagged with the source's entity key so it
        // can be found by key later. The signature is taken from a temporary clone put back
        // through BlockTransform, so it matches the world geometry RefreshSources compares
        // against.
        for(int index=0;index<polylines.Count;index++){ var copy=(Polyline)polylines[index].Clone();copy.TransformBy(Matrix3d.Displacement(Point3d.Origin-origin));copy.Layer=StringTable.GetString47();copy.ColorIndex=0;definition.AppendEntity(copy);transaction.AddNewlyCreatedDBObject(copy,true);SelleTra.Persistence.Set(transaction,copy,StringTable.SourceIdKey(),(string)sources[index].Attribute(StringTable.EntityKeyAttribute()));var source=new XElement(sources[index]);source.SetAttributeValue(StringTable.ReferenceHandleAttribute(),reference.Handle.ToString());source.SetAttributeValue(StringTable.DefinitionHandleAttribute(),definition.Handle.ToString());source.SetAttributeValue(StringTable.GroupIdAttribute(),groupId);using(var placed=(Polyline)copy.Clone()){placed.TransformBy(reference.BlockTransform);source.SetAttributeValue(StringTable.SignatureAttribute(),SurveyPolylineHelpers.PolylineSignature(placed));}result.Add(source);}return result;}
    /// <summary>
    /// Resolves all Count old polylines before touching the drawing, builds the new block, and only
    /// then erases each distinct old reference, so several sources sharing one block erase it once.
    /// liveSources is swapped only after every step succeeds, and the resolved clones are always
    /// disposed.
    /// </summary>
    private void RebuildSources(Database database, Transaction transaction, string groupId) { var sources = liveSources.Elements(StringTable.SourceElement()).Select(e => e).ToList(); var polylines = new System.Collections.Generic.List<Polyline>(); var cache = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, ObjectId>>(); try { for (int i = 0; i < Count; i++) polylines.Add(ResolveSourcePolyline(database, transaction, sources[i], i + 1, cache)); var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite); var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite); SelleTra.Persistence.Layer(database, transaction, StringTable.SourceLayer(), false); var group = BuildSourceBlock(database, transaction, groupId, blockTable, modelSpace, polylines, sources); foreach (var handle in sources.Select(e => (string)e.Attribute(StringTable.ReferenceHandleAttribute())).Distinct()) { var referenceId = SelleTra.LiveRecords.Resolve(database, handle); ((BlockReference)transaction.GetObject(referenceId, OpenMode.ForWrite, false, true)).Erase(); } liveSources = group; GroupSourcesRequested = false; } finally { foreach (var polyline in polylines) polyline.Dispose(); } }
    /// <summary>
    /// Returns a world-space clone that the caller must dispose. The cache maps a reference handle
    /// to its key-to-entity map, so sources sharing a block scan the definition once. Any failure
    /// to resolve the handle is rethrown as an ArgumentException carrying the 1-based source
    /// number.
    /// </summary>
    private Polyline ResolveSourcePolyline(Database database, Transaction transaction, XElement source, int number, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, ObjectId>> cache = null)
    { ObjectId referenceId; try { referenceId = SelleTra.LiveRecords.Resolve(database, (string)source.Attribute(StringTable.ReferenceHandleAttribute())); } catch (System.Exception) { throw new System.ArgumentException(StringTable.SourceErrorPrefix() + number + StringTable.SourceUnresolvedMessage()); }
        // A null, invalid or erased id, a non-block entity, or a reference whose stored key
        // differs from the source's name all fail with the numbered message.
        if (referenceId.IsNull || !referenceId.IsValid || referenceId.IsErased) throw new System.ArgumentException(StringTable.SourceErrorPrefix() + number + StringTable.SourceErasedMessage());var reference = transaction.GetObject(referenceId, OpenMode.ForRead) as BlockReference;if (reference == null || SelleTra.Persistence.Get(transaction, reference, StringTable.SourceIdKey()) != PolylineGeometry.ReadSourceName(source)) throw new System.ArgumentException(StringTable.SourceErrorPrefix() + number + StringTable.SourceMismatchMessage());var definition = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);Polyline polyline=null;
        // Entities without a key are skipped, while a keyed entity that is not a polyline, or a
        // repeated key, fails the whole block. Setting polyline to null after the transform hands
        // ownership to the caller, so the finally block disposes the clone only when an exception
        // escapes.
        try{string handle=(string)source.Attribute(StringTable.ReferenceHandleAttribute());if(cache==null||!cache.TryGetValue(handle,out System.Collections.Generic.Dictionary<string,ObjectId> entities)){entities=new System.Collections.Generic.Dictionary<string,ObjectId>();foreach(ObjectId id in definition){var entity=transaction.GetObject(id,OpenMode.ForRead)as Entity;if(entity==null)continue;string key=SelleTra.Persistence.Get(transaction,entity,StringTable.SourceIdKey());if(key==null)continue;if(!(entity is Polyline)||entities.ContainsKey(key))throw new System.ArgumentException(StringTable.SourceEntityConflictMessage());entities.Add(key,id);}if(cache!=null)cache[handle]=entities;}if(entities.TryGetValue((string)source.Attribute(StringTable.EntityKeyAttribute()),out ObjectId entityId))polyline=(Polyline)((Polyline)transaction.GetObject(entityId,OpenMode.ForRead)).Clone();if(polyline==null)throw new System.ArgumentException(StringTable.SourceErrorPrefix()+number+StringTable.SourceMissingMessage());polyline.TransformBy(reference.BlockTransform);var result=polyline;polyline=null;return result;}finally{polyline?.Dispose();}}
    /// <summary>
    /// Returns false when there are no live sources or no signature changed. A source count that
    /// differs from Count is an error.
    /// </summary>
    internal bool RefreshSources(Database database, Transaction transaction)
    { if(!HasLiveSources)return false;var sources=liveSources.Elements(StringTable.SourceElement()).ToArray();if(sources.Length!=Count)throw new System.ArgumentException(StringTable.SourceCountMessage());var polylines=new System.Collections.Generic.List<Polyline>();try
        { var cache = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, ObjectId>>(); bool changed = false; for (int i = 0; i < Count; i++)
        {var polyline=ResolveSourcePolyline(database,transaction,sources[i],i+1,cache);polylines.Add(polyline);if(SurveyPolylineHelpers.PolylineSignature(polyline)!=(string)sources[i].Attribute(StringTable.SignatureAttribute()))changed=true;}
        // No tread is touched unless some signature differs.
        if(!changed)return false;var newTreads=new System.Collections.Generic.List<Tread>();var levels=new double[Count];
        // Each tread is rebuilt from its stored front, rear, vertex count, winding and inner-side
        // flag. The polyline must still be closed with normal Z within 0.00001 of 1, and its front
        // and rear edges must be straight. With front=0 and rear=2 on four vertices, the first
        // side runs 1,2 and the second is vertices 3,0 passed through ReversePath. Landing is kept
        // from the old tread, and Level comes from elevation only in LevelMode 0. Errors are
        // rewrapped with the tread number.
        for(int i=0;i<Count;i++)
        {var polyline=polylines[i];var source=sources[i];int front=(int)SelleTra.Workflow.ReadDouble(source,StringTable.FrontAttribute(),0),rear=(int)SelleTra.Workflow.ReadDouble(source,StringTable.RearAttribute(),0);try
        {PolylineGeometry.ValidateVertexIndices(polyline.NumberOfVertices,(int)SelleTra.Workflow.ReadDouble(source,StringTable.VertexCountAttribute(),0),front,rear);if(!polyline.Closed||System.Math.Abs(polyline.Normal.Z-1)>.00001)throw new System.ArgumentException(StringTable.NotClosedMessage());if(System.Math.Abs(polyline.GetBulgeAt(front))>1E-09||System.Math.Abs(polyline.GetBulgeAt(rear))>1E-09)throw new System.ArgumentException(StringTable.CurvedEdgeMessage());if(SurveyPolylineHelpers.GetWindingDirection(polyline)!=(int)SelleTra.Workflow.ReadDouble(source,StringTable.WindingAttribute(),0))throw new System.ArgumentException(StringTable.WindingChangedMessage());var firstSide=CollectBoundary(polyline,(front+1)%polyline.NumberOfVertices,rear);var secondSide=ReversePath(CollectBoundary(polyline,(rear+1)%polyline.NumberOfVertices,front));var innerFirst=SelleTra.Workflow.ReadBool(source,StringTable.InnerFirstAttribute(),false);var tread=new Tread{Inner=innerFirst?firstSide:secondSide,Outer=innerFirst?secondSide:firstSide,FullInner=innerFirst?firstSide:secondSide,FullOuter=innerFirst?secondSide:firstSide,Landing=treads[i].Landing,Level=LevelMode==0?(double?)polyline.Elevation:treads[i].Level};ValidateTread(tread,i+1);newTreads.Add(tread);levels[i]=polyline.Elevation;}catch(System.ArgumentException ex){throw new System.ArgumentException(StringTable.TreadErrorPrefix()+(i+1)+StringTable.GetCachedString678()+ex.Message,ex);}}
        // Checked after all treads are built because the station check needs every elevation.
        if(LevelMode==0&&!App.FieldReset.StationMath.IsValidStations(levels,Count))throw new System.ArgumentException(StringTable.LevelsInvalidMessage());
        // Needs every new tread first, because each tread is cut where the next tread's inner and
        // outer sides start.
        for(int i=0;i<Count-1;i++){newTreads[i].Inner=SplitBoundaryAtPoint(newTreads[i].FullInner,newTreads[i+1].Inner[0].Point,i+1,StringTable.InnerSideName());newTreads[i].Outer=SplitBoundaryAtPoint(newTreads[i].FullOuter,newTreads[i+1].Outer[0].Point,i+1,StringTable.OuterSideName());}
        // Model state and stored signatures change only here, after every check has passed, so a
        // failed refresh leaves the old treads intact.
        treads.Clear();treads.AddRange(newTreads);sourceZ=levels;for(int i=0;i<Count;i++)sources[i].SetAttributeValue(StringTable.SignatureAttribute(),SurveyPolylineHelpers.PolylineSignature(polylines[i]));return true;
        }finally{foreach(var polyline in polylines)polyline.Dispose();}}
    /// <summary>
    /// A positive FloorHeight wins; otherwise DefaultHeight is used, plus 40 when StructuralLevels
    /// is set.
    /// </summary>
    internal double InitialHeight => FloorHeight>0 ? FloorHeight : DefaultHeight + (StructuralLevels ? 40 : 0);
    internal double ComputeTopHeight(TelsaNia.Settings settings) => App.FieldReset.StationMath.Offset(TopTreadLevel, settings.Finish, StructuralLevels);
    /// <summary>
    /// Nosing handling applies only when the stair comes from polylines and NosingBoundaries is
    /// set. ComputeTreadDepth below uses the same rule with finished always false.
    /// </summary>
    internal double ComputeRiserDepth(TelsaNia.Settings settings, bool finished = false) => App.FieldReset.StationMath.ResolveStart(settings.Back, PolylineSource && NosingBoundaries, RearOverlap, AddRiserDepth, settings.RiserFinishDepth, finished);
    internal double ComputeTreadDepth(double back, double riserFinishDepth) => App.FieldReset.StationMath.ResolveStart(back, PolylineSource && NosingBoundaries, RearOverlap, AddRiserDepth, riserFinishDepth, false);
    /// <summary>
    /// Cancel throws; any other result except the alternate keyword, including pressing Enter, goes
    /// to Create.
    /// </summary>
    internal static StairModel PromptSourceMode(Editor editor, Database database)
    { var options = new PromptKeywordOptions(StringTable.SourceModePrompt()) { AllowNone = true }; options.Keywords.Add(StringTable.GetCachedString699()); options.Keywords.Add(StringTable.AlternateSourceKeyword()); var result = editor.GetKeywords(options); if (result.Status == PromptStatus.Cancel) throw new System.OperationCanceledException(); if (result.StringResult != StringTable.AlternateSourceKeyword()) return Create(editor, database);return FromLevelCurves(editor, database);}
    /// <summary>
    /// Converts the UCS pick to world coordinates.
    /// </summary>
    private static Point3d PromptPoint(Editor editor, string message) { var result=editor.GetPoint(message);if(result.Status!=PromptStatus.OK)throw new System.OperationCanceledException();return result.Value.TransformBy(editor.CurrentUserCoordinateSystem); }
    /// <summary>
    /// The pick is moved to the polyline's elevation and mapped to a parameter, and the floor of
    /// that parameter, capped at the last vertex, is the start vertex of the chosen edge. Picks
    /// within 3% of a vertex are rejected: 2.5 gives edge 2, while 2.01 or 2.98 is refused. Arc
    /// edges are refused too.
    /// </summary>
    private static int PromptVertexIndex(Editor editor, Polyline polyline, string message)
    { var point = PromptPoint(editor, message); point = new Point3d(point.X, point.Y, polyline.Elevation);double parameter=polyline.GetParameterAtPoint(polyline.GetClosestPointTo(point,false));int index=System.Math.Min(polyline.NumberOfVertices-1,(int)System.Math.Floor(parameter));if(parameter-index<.03||parameter-index>.97)throw new System.ArgumentException(StringTable.VertexPickMessage());if(System.Math.Abs(polyline.GetBulgeAt(index))>1E-09)throw new System.ArgumentException(StringTable.ArcEdgeMessage());return index;}
    /// <summary>
    /// Walks forward from start to end, wrapping around, and gives the end point bulge 0. The walk
    /// stops after at most NumberOfVertices+1 points and throws if end is never reached; start
    /// equal to end yields a single point.
    /// </summary>
    private static System.Collections.Generic.List<PathPoint> CollectBoundary(Polyline polyline, int start, int end) { var path=new System.Collections.Generic.List<PathPoint>();int index=start;do{path.Add(new PathPoint(ToPoint2d(polyline.GetPoint3dAt(index)),index==end?0:polyline.GetBulgeAt(index)));if(index==end)return path;index=(index+1)%polyline.NumberOfVertices;}while(path.Count<=polyline.NumberOfVertices);throw new System.ArgumentException(StringTable.BoundaryNotFoundMessage());}
    /// <summary>
    /// Picking ends on Enter or at 500 treads; any other non-OK status cancels, and picking the
    /// same entity twice is an error. Each pick is read in its own transaction, which is disposed
    /// without a commit, and the polyline is cloned so the closing steps below never change the
    /// drawing.
    /// </summary>
    internal static StairModel PickStairPolylines(Editor editor, Database database) { var model = new StairModel{PolylineSource=true,NosingBoundaries=true,StructuralGeometry=true}; var picked = new System.Collections.Generic.HashSet<ObjectId>(); var levels = new System.Collections.Generic.List<double>(); editor.WriteMessage(StringTable.PickIntroMessage()); while (model.Count < 500) { var options = new PromptEntityOptions(StringTable.PickTreadPrompt()+(model.Count+1)+StringTable.PickTreadPromptSuffix()) { AllowNone = true }; options.SetRejectMessage(StringTable.PolylineOnlyMessage()); options.AddAllowedClass(typeof(Polyline), true); var result = editor.GetEntity(options); if (result.Status == PromptStatus.None) break; if (result.Status != PromptStatus.OK) throw new System.OperationCanceledException(); if (!picked.Add(result.ObjectId)) throw new System.ArgumentException(StringTable.AlreadySelectedMessage()); using (var transaction = database.TransactionManager.StartTransaction()) { var source = new PolylineVertexSource();source.Polyline = (Polyline)((Polyline)transaction.GetObject(result.ObjectId, OpenMode.ForRead)).Clone();
        // The signature is taken before the clone is closed, so it matches the untouched drawing
        // entity. An open polyline loses a last vertex lying within 1e-6 of the first, and its
        // closing segment is forced straight. Front and rear may not share a vertex. The side
        // whose first point is nearer the picked point is inner, with ties going to the first
        // side. The Full copies are separate PathPoint lists, so later splitting of Inner and
        // Outer leaves them intact.
        try { string signature = SurveyPolylineHelpers.PolylineSignature(source.Polyline); if (source.Polyline.NumberOfVertices < 4 || System.Math.Abs(source.Polyline.Normal.Z - 1) > .00001) throw new System.ArgumentException(StringTable.InvalidPolylineMessage()); if (!source.Polyline.Closed) { if (source.Polyline.GetPoint3dAt(0).DistanceTo(source.Polyline.GetPoint3dAt(source.Polyline.NumberOfVertices - 1)) < 1e-6) source.Polyline.RemoveVertexAt(source.Polyline.NumberOfVertices - 1); source.Polyline.SetBulgeAt(source.Polyline.NumberOfVertices - 1, 0); source.Polyline.Closed = true; } if (source.Polyline.NumberOfVertices < 4) throw new System.ArgumentException(StringTable.TooFewVerticesMessage()); using (var region = SelleTra.RailSolidBuilder.RegionOf(source.Polyline)) { if (region.Area < .001) throw new System.ArgumentException(StringTable.ZeroAreaMessage()); } int front = PromptVertexIndex(editor, source.Polyline, StringTable.FrontEdgePrompt()), rear = PromptVertexIndex(editor, source.Polyline, StringTable.RearEdgePrompt()), count = source.Polyline.NumberOfVertices;if (front == rear || (front+1)%count == rear || (rear+1)%count == front) throw new System.ArgumentException(StringTable.AdjacentEdgesMessage());var inner=CollectBoundary(source.Polyline, (front+1)%count, rear);var outer=ReversePath(CollectBoundary(source.Polyline, (rear+1)%count, front));var innerPoint=ToPoint2d(PromptPoint(editor, StringTable.InnerSidePrompt()));bool innerFirst=innerPoint.GetDistanceTo(inner[0].Point)<=innerPoint.GetDistanceTo(outer[0].Point);if(!innerFirst){var swap=inner;inner=outer;outer=swap;}var typeOptions = new PromptKeywordOptions(StringTable.TreadTypePrompt()){ AllowNone=true };typeOptions.Keywords.Add(StringTable.TreadKeyword());typeOptions.Keywords.Add(StringTable.GetCachedString400());var typeResult=editor.GetKeywords(typeOptions);if(typeResult.Status==PromptStatus.Cancel)throw new System.OperationCanceledException();var tread=new Tread{Inner=inner,Outer=outer,FullInner=inner.Select(p=>new PathPoint(p.Point,p.Bulge)).ToList(),FullOuter=outer.Select(p=>new PathPoint(p.Point,p.Bulge)).ToList(),Landing=typeResult.StringResult==StringTable.GetCachedString400()};ValidateTread(tread,model.Count+1);
        // The pending record keeps the original id, the signature, the edge indices and the
        // inner-side flag, which RefreshSources later reads back from the source element.
        model.treads.Add(tread); levels.Add(source.Polyline.Elevation); model.pendingSources.Add(new PendingSource { Original = result.ObjectId, OriginalSignature = signature, Elevation = source.Polyline.Elevation, Front = front, Rear = rear, InnerA = innerFirst, Vertices = Enumerable.Range(0, source.Polyline.NumberOfVertices).Select(source.GetVertex).ToList() }); }
        finally { source.Polyline?.Dispose(); }
            } }
        // At least two treads are needed, because the base and height steps below read levels[1].
        if (model.Count < 2) throw new System.ArgumentException(StringTable.TooFewTreadsMessage());
        model.sourceZ = levels.ToArray();
        model.LevelMode = App.FieldReset.StationMath.IsValidStations(levels.ToArray(), model.Count)?0:1;
        // One step is extrapolated below the first tread: with levels 100, 270, 440 the base is
        // 100 − 170 = −70.
        model.Base = model.LevelMode==0 ? levels[0] - (levels[1] - levels[0]) : 0;
        // With the same levels, FloorHeight is 440 − (−70) + 170 = 680, one step above the top
        // tread. Invalid levels give (Count+1)·170, which is 680 for three treads.
        model.FloorHeight = model.LevelMode==0 ? levels.Last() - model.Base + levels.Last() - levels[levels.Count - 2] : (model.Count + 1) * 170;
        // A cancelled settings dialog returns null with no model.
        if (!model.EditSettings()) return null;
        // Runs after EditSettings, cutting each tread's Full sides where the next tread's sides
        // start.
        for(int i=0;i<model.Count-1;i++){var current=model.treads[i];var next=model.treads[i+1];current.Inner=SplitBoundaryAtPoint(current.FullInner,next.Inner[0].Point,i+1,StringTable.InnerSideName());current.Outer=SplitBoundaryAtPoint(current.FullOuter,next.Outer[0].Point,i+1,StringTable.OuterSideName());}
        editor.WriteMessage(StringTable.ImportedPrefix() + model.Count + StringTable.ImportedSuffix()); return model; }
    /// <summary>
    /// The point must lie within Tolerance of the path and at least 0.001 along it. The length
    /// beyond the point goes to OffsetVertices, and the last returned point is snapped exactly onto
    /// the split point.
    /// </summary>
    private static System.Collections.Generic.List<PathPoint> SplitBoundaryAtPoint(System.Collections.Generic.List<PathPoint> path, Point2d point, int number, string side)
    { using (var polyline = CreatePolyline(path, 0, false)) { var target = new Point3d(point.X, point.Y, 0); var closest = polyline.GetClosestPointTo(target, false); if (closest.DistanceTo(target) > Tolerance) throw new System.ArgumentException(StringTable.SplitErrorPrefix() + number+StringTable.GetString723()+side+StringTable.SplitErrorSuffix()); double distance=polyline.GetDistAtPoint(closest); if(distance<.001)throw new System.ArgumentException(StringTable.SplitTooShortPrefix()+number+StringTable.GetString113());var trimmed = OffsetVertices(path, polyline.Length-distance); trimmed.Last().Point=point;return trimmed; }
    }
}
}
