/*
 * Moves a stair and everything linked to it by a flat X/Y offset. Stair follows the selected
 * entity's stored links back to the stair's root record and follows at most two advance hops. The
 * command reads the base point from that root and asks for a destination. The static Move then
 * gathers every linked entity, checks that no linked group would be moved only in part, translates
 * each entity through Translate, and rewrites the stored coordinates in the root, set and
 * conversion records. All writes share one transaction, so an exception inside Move skips Commit
 * and discards the whole edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Strings = UiText.StringTable;
namespace SelleTra
{
public sealed class StairMove
{
/// <summary>
/// Keys under which a stair member keeps a copy of its root record. Stair tries them in this order,
/// and Move also saves roots of the last kind to a separate registry.
/// </summary>
private static readonly string[] PlanTags = new[]{Strings.GetString69(),Strings.GetCachedString387(),Strings.GetString824()};
/// <summary>
/// Resolves a stored handle string to a readable entity. It returns null for an empty id, a handle
/// that fails to resolve, or an invalid or erased object, so callers skip dead links instead of
/// failing.
/// </summary>
static Entity Source(Database db, Transaction tr, string id){if(string.IsNullOrEmpty(id))return null;ObjectId source;try{source=LiveRecords.Resolve(db,id);}catch(Autodesk.AutoCAD.Runtime.Exception){return null;}return !source.IsNull && source.IsValid && !source.IsErased ? tr.GetObject(source, OpenMode.ForRead)as Entity : null;}
/// <summary>
/// True when the record's member list (an element whose children each hold one handle) contains
/// this entity's handle. A record without a member list counts as not containing it.
/// </summary>
static bool Has(XElement link,Entity stair){return link.Element(Strings.GetString61())!=null && link.Element(Strings.GetString61()).Elements().Any(d=>d.Value==stair.Handle.ToString());}
/// <summary>
/// Tries each kind of stored link in a fixed order and returns the root from the first record that
/// still lists the entity, so stale copies are ignored. depth counts hops through the advance link
/// at the end: calls at depth 0, 1 and 2 are allowed, so at most two hops are followed. A hop onto
/// an unresolvable source also throws, because Source returns null.
/// </summary>
static XElement Stair(Database db,Transaction tr,Entity selected,int depth=0){if(selected==null || depth>2)throw new ArgumentException(Strings.GetString2955());
foreach(string tag in PlanTags){string stored=Persistence.Get(tr,selected,tag);
if(stored!=null){XElement link=XElement.Parse(stored);
if(Has(link,selected))return Workflow.Source(db,(string)link.Attribute(Strings.GetString33()));}}
string advSet=Persistence.Get(tr,selected,Strings.GetString1093());
// A set reaches the stair through its owner attribute, the same attribute Move uses to pick the
// stair's sets. Sets under manual development are not followed.
if(advSet!=null){XElement set=Workflow.ReadSet(db,(string)XElement.Parse(advSet).Attribute(Strings.GetString33()));
if(Has(set,selected)&&!ManualDevelopment.Is(set))return Workflow.Source(db,(string)set.Attribute(Strings.GetString966()));}
// Each pair is the key an entity stores its owner id under and the registry that holds those owner
// records. The owner record's parent set then leads to the stair.
foreach(string[] relation in new[]{new[]{Strings.GetCachedString523(),Strings.GetCachedString524()},new[]{Strings.GetString985(),Strings.GetString986()}}){string owner=Persistence.Get(tr,selected,relation[0]);
if(owner!=null){XElement child=LiveRecords.Read(db,relation[1]).FirstOrDefault(d=>(string)d.Attribute(Strings.GetString33())==owner);
if(child!=null&&Has(child,selected)){XElement childSet=Workflow.ReadSet(db,(string)child.Attribute(Strings.GetCachedString546()));
if(!ManualDevelopment.Is(childSet))return Workflow.Source(db,(string)childSet.Attribute(Strings.GetString966()));}}}
string token=Persistence.Get(tr,selected,Strings.GetString1149());
// Scans every record in the live-source registry for a leaf that names this entity's handle and
// the same source name as the entity's stored token.
if(token!=null)foreach(XElement link in LiveRecords.Read(db,Strings.GetString2240())){XElement tree=link.Element(Strings.GetString77());
if(tree!=null&&tree.Descendants(Strings.GetString1150()).Any(d=>(string)d.Attribute(Strings.GetString1161())==selected.Handle.ToString()&&global::Stairs.PolylineGeometry.ReadSourceName(d)==token))return Workflow.Source(db,(string)link.Attribute(Strings.GetString33()));}
string advanceStair=Persistence.Get(tr,selected,Strings.GetString826());
if(advanceStair!=null){XElement advance=XElement.Parse(advanceStair);
// The advance record counts only when its client handle is this entity. The search then restarts
// from the record's source entity, one level deeper.
if((string)advance.Attribute(Strings.GetString731())==selected.Handle.ToString())return Stair(db,tr,Source(db,tr,(string)advance.Attribute(Strings.GetString733())),depth+1);
}throw new ArgumentException(Strings.GetString2956());
}
[CommandMethod("JSDMOVESTAIR",CommandFlags.UsePickSet)]
public void Move()
{
 if(!global::Licensing.LicenseManager.CheckLicense()) return; Document doc=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;if(doc==null)return;
 try{
  PromptSelectionResult selected=doc.Editor.SelectImplied();ObjectId sourceId;
  // A pick set of exactly one object is used directly. Any other pick set falls back to a prompt.
  if(selected.Status==PromptStatus.OK&&selected.Value.Count==1)sourceId=selected.Value.GetObjectIds()[0];
  else{PromptEntityResult picked=doc.Editor.GetEntity(Strings.GetString2957());if(picked.Status!=PromptStatus.OK)return;sourceId=picked.ObjectId;}
  // This transaction is never committed, so the lookup only reads.
  XElement source;using(Transaction tr=doc.Database.TransactionManager.StartTransaction())source=Stair(doc.Database,tr,tr.GetObject(sourceId,OpenMode.ForRead) as Entity);
  Point3d basePoint=new Point3d(Workflow.ReadDouble(source,Strings.GetString65(),0),Workflow.ReadDouble(source,Strings.GetString66(),0),Workflow.ReadDouble(source,Strings.GetString67(),0));
  // GetPoint works in UCS, so the WCS base point is mapped into UCS for the rubber band and the
  // answer is mapped back.
  Matrix3d wcs=doc.Editor.CurrentUserCoordinateSystem;PromptPointOptions opts=new PromptPointOptions(Strings.GetString2958());opts.BasePoint=basePoint.TransformBy(wcs.Inverse());opts.UseBasePoint=true;
  PromptPointResult destination=doc.Editor.GetPoint(opts);if(destination.Status!=PromptStatus.OK)return;
  // Example: base (10,5,0) and destination (13,1,7) give dx=3 and dy=-4. The Z of the destination
  // is ignored. A zero offset returns before anything is opened for write.
  Point3d moved=destination.Value.TransformBy(wcs);double dx=moved.X-basePoint.X,dy=moved.Y-basePoint.Y;if(Math.Abs(dx)+Math.Abs(dy)<1e-9)return;
  // Updates are suspended and the document is locked while Move runs. If Move throws, Commit is
  // skipped and disposing the transaction discards every change.
  int count=0;LiveEngine.WithoutUpdates(()=>{using(doc.LockDocument()){using(Transaction tr=doc.Database.TransactionManager.StartTransaction()){count=Move(doc.Database,tr,source,dx,dy);tr.Commit();}}});
  doc.Editor.Regen();doc.Editor.WriteMessage(Strings.GetString2959()+count+Strings.GetString2960());
 }catch(System.Exception ex){doc.Editor.WriteMessage(Strings.GetString2961()+ex.Message);}
}
/// <summary>
/// Applies the displacement. When the entity had extents beforehand, it checks that both extent
/// corners moved by exactly (dx, dy, 0) within 1e-5. For example, extents (0,0)-(10,5) moved by
/// (3,-2) must become (3,-2)-(13,3). A mismatch throws and aborts the whole move. Entities without
/// extents are moved unchecked.
/// </summary>
static void Translate(Entity e,Matrix3d move,double dx,double dy)
{Extents3d? before=null;try{before=e.GeometricExtents;}catch(Autodesk.AutoCAD.Runtime.Exception){}
 e.TransformBy(move);
 if(!before.HasValue)return;Extents3d después=e.GeometricExtents,antes=before.Value;double tol=.00001;
 if(Math.Abs(después.MinPoint.X-antes.MinPoint.X-dx)>tol||Math.Abs(después.MaxPoint.X-antes.MaxPoint.X-dx)>tol||Math.Abs(después.MinPoint.Y-antes.MinPoint.Y-dy)>tol||Math.Abs(después.MaxPoint.Y-antes.MaxPoint.Y-dy)>tol||Math.Abs(después.MinPoint.Z-antes.MinPoint.Z)>tol||Math.Abs(después.MaxPoint.Z-antes.MaxPoint.Z)>tol)throw new ArgumentException(Strings.GetString2962()+e.Handle.ToString()+Strings.GetString2963());
}
/// <summary>
/// Collects every entity linked to the root, validates the collection as a whole, then moves it and
/// rewrites stored coordinates. Collection must finish before anything moves. The returned count
/// excludes entities inside moved block definitions.
/// </summary>
static int Move(Database db,Transaction tr,XElement root,double dx,double dy)
{
 string plan=(string)root.Attribute(Strings.GetString33()),planTag=(string)root.Attribute(Strings.GetString1103());
 // Keyed by ObjectId so an entity reached through several links is moved only once.
 var moving=new Dictionary<ObjectId,Entity>();Action<Entity>add=d=>{if(d!=null&&!moving.ContainsKey(d.ObjectId))moving.Add(d.ObjectId,d);};
 // Adds each member of a record that still resolves, still stores a value matching that record's
 // id under the given key, and passes accept.
 Action<XElement,string,bool,Func<Entity,bool>>many=(set,registry,oneOwner,accept)=>{foreach(XElement link in set.Element(Strings.GetString61()).Elements()){Entity e=Source(db,tr,link.Value);if(e!=null&&LiveRemove.HasMatchingValue(tr,e,registry,(string)set.Attribute(Strings.GetString33()),oneOwner)&&accept(e))add(e);}};
 many(root,planTag,true,d=>true);
 // Sets belong to this stair when their owner attribute equals the root's id. Their ids then
 // select the child records below.
 List<XElement> sets=Workflow.Sets(db).Where(d=>(string)d.Attribute(Strings.GetString966())==plan).ToList();
 HashSet<string> ids=new HashSet<string>(sets.Select(d=>(string)d.Attribute(Strings.GetString33())));
 foreach(XElement graph in sets)many(graph,Strings.GetString1093(),true,d=>global::App.FieldReset.ElementScaling.IsTargetFile(d.Layer));
 foreach(XElement child in LiveRecords.Read(db,Strings.GetCachedString524()).Where(d=>ids.Contains((string)d.Attribute(Strings.GetCachedString546()))))many(child,Strings.GetCachedString523(),false,d=>global::App.FieldReset.ElementScaling.IsTargetFile(d.Layer));
 foreach(XElement child in LiveRecords.Read(db,Strings.GetString986()).Where(d=>ids.Contains((string)d.Attribute(Strings.GetCachedString546()))))many(child,Strings.GetString985(),false,d=>true);
 XElement assoc=root.Element(Strings.GetString77());global::Stairs.StairModel advance=global::Stairs.StairModel.FromXml(assoc);
 // With live sources, each leaf must resolve to a block reference whose stored token still equals
 // the leaf's source name, or the move stops.
 if(advance!=null&&advance.HasLiveSources)
 foreach(XElement leaf in assoc.Element(Strings.GetString1155()).Elements(Strings.GetString1150())){BlockReference r=Source(db,tr,(string)leaf.Attribute(Strings.GetString1161()))as BlockReference;
  if(r==null||Persistence.Get(tr,r,Strings.GetString1149())!=global::Stairs.PolylineGeometry.ReadSourceName(leaf))throw new ArgumentException(Strings.GetString2964());add(r);}
 HashSet<string> keys=new HashSet<string>(moving.Values.Select(d=>LiveParts.Data(tr,d)).Where(d=>d!=null).Select(d=>(string)d.Attribute(Strings.GetString17())))
  ,patterns=new HashSet<string>();
 foreach(XElement item in LiveRecords.Read(db,Strings.GetString1587()))
 {string[] spec=item.Element(Strings.GetString1588()).Elements(Strings.GetString1589()).Select(d=>(string)d.Attribute(Strings.GetString17()))
   .Concat(new[]{(string)item.Attribute(Strings.GetString1590())}).Where(d=>d!=null).ToArray();
  // Example: a spec with keys A and B throws when only A was collected. Nothing happens when
  // neither was collected. Only fully collected specs are recorded.
  if(spec.Any(keys.Contains))
  {if(spec.Any(d=>!keys.Contains(d)))throw new ArgumentException(Strings.GetString2965());
   patterns.Add((string)item.Attribute(Strings.GetString33()));}
 }
 foreach(XElement pattern in LiveRecords.Read(db,Strings.GetString1991()))many(pattern,Strings.GetString2021(),false,d=>patterns.Contains(Persistence.Get(tr,d,Strings.GetString2022())));
 // Conversion records whose source entity is being moved. Their client entities are added below.
 var arrays=AdvanceConversionRegistry.Read(db).Values.Where(d=>moving.Values.Any(source=>source.Handle.ToString()==(string)d.Attribute(Strings.GetString733()))).ToList();
 var changedArrays=new HashSet<string>();
 // Records whose source fingerprint matched before the move get a fresh fingerprint afterwards, so
 // they stay matched. The other records keep their old value.
 foreach(XElement record in arrays){Entity child=Source(db,tr,(string)record.Attribute(Strings.GetString733()));
  if(child!=null&&AdvanceConversionGeometry.Fingerprint(child)==(string)record.Attribute(Strings.GetString738()))changedArrays.Add((string)record.Attribute(Strings.GetString33()));
 }
 foreach(XElement record in arrays)
 {Entity client=Source(db,tr,(string)record.Attribute(Strings.GetString731()));
  if(client!=null){string token=Persistence.Get(tr,client,Strings.GetString826());
   // A client must carry a token whose key equals the record's key, or the move stops.
   if(token==null||(string)XElement.Parse(token).Attribute(Strings.GetString17())!=(string)record.Attribute(Strings.GetString17()))throw new ArgumentException(Strings.GetString2966());
   add(client);}}
 Matrix3d move=Matrix3d.Displacement(new Vector3d(dx,dy,0));var moved=new HashSet<string>();BlockTable bt=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead);
 foreach(Entity e in moving.Values)
 {XElement lp=LiveParts.Data(tr,e);tr.GetObject(e.ObjectId,OpenMode.ForWrite,false,true);
  Translate(e,move,dx,dy);
  if(lp!=null)
  {global::App.FieldReset.ElementScaling.ScaleAttributes(lp,Strings.GetString2085(),Strings.GetString2086(),dx,dy);Persistence.Set(tr,e,Strings.GetString2084(),lp.ToString(SaveOptions.DisableFormatting));
   // The moved set stops a block definition shared by several collected entities from being
   // shifted more than once. The definition's contents are translated in place.
   string block=(string)lp.Attribute(Strings.GetString1225());
   if(block!=null&&moved.Add(block)){if(!bt.Has(block))throw new ArgumentException(Strings.GetString2967());
    foreach(ObjectId childId in(BlockTableRecord)tr.GetObject(bt[block],OpenMode.ForRead))
    {Entity child=tr.GetObject(childId,OpenMode.ForWrite,false,true)as Entity;if(child!=null)Translate(child,move,dx,dy);}}}}
 // A live-source model is rebuilt from the moved entities. Otherwise the coordinates in the stored
 // tree are shifted directly. Only the X and Y base attributes change, matching the flat offset.
 if(advance!=null&&advance.HasLiveSources){advance.RefreshSources(db,tr);assoc.ReplaceWith(advance.ToXml());}
 else{global::App.FieldReset.ElementScaling.ScaleDescendants(assoc,dx,dy);}global::App.FieldReset.ElementScaling.ScaleAttributes(root,Strings.GetString65(),Strings.GetString66(),dx,dy);root.Attribute(Strings.GetString1103()).Remove();
 // The tag attribute was just removed, so the copies written here omit it. They go under the same
 // key that Stair reads.
 foreach(XElement link in root.Element(Strings.GetString61()).Elements())
 {Entity target=Source(db,tr,link.Value);
  if(target!=null&&LiveRemove.HasMatchingValue(tr,target,planTag,plan,true)){tr.GetObject(target.ObjectId,OpenMode.ForWrite,false,true);
   Persistence.Set(tr,target,planTag,root.ToString(SaveOptions.DisableFormatting));}}
 // Roots of the last tag kind also live in a separate registry, and live-source roots live in the
 // registry that Stair's token lookup scans. Both copies are refreshed.
 if(planTag==Strings.GetString824())LiveRecords.Save(db,tr,Strings.GetString2968(),root);
 if(advance!=null&&advance.HasLiveSources)LiveRecords.Save(db,tr,Strings.GetString2240(),root);
 // Set members keep their own stored coordinate record, shifted here by the same offset.
 foreach(XElement graph in sets)
 foreach(XElement link in graph.Element(Strings.GetString61()).Elements())
 {Entity e=Source(db,tr,link.Value);if(e!=null&&LiveRemove.HasMatchingValue(tr,e,Strings.GetString1093(),(string)graph.Attribute(Strings.GetString33()),true))
  {string json=Persistence.Get(tr,e,Strings.GetString2969());if(json!=null){XElement ring=XElement.Parse(json);
   global::App.FieldReset.ElementScaling.ScaleAttributes(ring,Strings.GetString2970(),Strings.GetString2971(),dx,dy);tr.GetObject(e.ObjectId,OpenMode.ForWrite,false,true);
   Persistence.Set(tr,e,Strings.GetString2969(),ring.ToString(SaveOptions.DisableFormatting));}}}
 // Each conversion record is saved back and copied to its client under the key that Stair's
 // advance lookup reads.
 foreach(XElement record in arrays)
 {if(changedArrays.Contains((string)record.Attribute(Strings.GetString33())))record.SetAttributeValue(Strings.GetString738(),AdvanceConversionGeometry.Fingerprint(Source(db,tr,(string)record.Attribute(Strings.GetString733()))));
  LiveRecords.Save(db,tr,Strings.GetString730(),record);Entity owner=Source(db,tr,(string)record.Attribute(Strings.GetString731()));
  if(owner!=null){tr.GetObject(owner.ObjectId,OpenMode.ForWrite,false,true);Persistence.Set(tr,owner,Strings.GetString826(),record.ToString(SaveOptions.DisableFormatting));}}
 return moving.Count;
}
}}
