/*
 * Builds and regenerates "live wrap" runs: section entities picked near a rail owner are copied,
 * placed along the owner's plan path and optionally extruded or lofted into solids. Create and
 * Edit collect the input and settings into a Run XML element. Emit then turns that element into
 * entities inside one transaction. Each source is stored either by handle or by its index among
 * the owner's children on one layer. Emit re-resolves that index on every regeneration and writes
 * the current handle back into the run.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput; using Autodesk.AutoCAD.Runtime;
using Licensing; using Stairs;
using WF=System.Windows.Forms; using AX=Autodesk.AutoCAD.ApplicationServices;
namespace SelleTra {
public static class LiveWrap {
/// <summary>
/// Store names the record collection that holds runs; Tag is the per-entity key that links
/// generated entities back to their run Id.
/// </summary>
public const string Store="WELROZOLiveWrapRuns", Tag="WELROZOLiveWrapOwner";
public static void RegisterManual() {Create();}
/// <summary>
/// Any exception thrown by the wrapped command is reported on the active editor's command line
/// instead of propagating, so Create and Edit never throw to their caller.
/// </summary>
static void Guard(Action action){try{action();}catch(System.Exception e){Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nWELROZO Wrap error: "+e.Message);}}
/// <summary>
/// The owner must be named "Rail". A source that is a child of a Workflow record with the same Id
/// is bound as "standalone", and one whose OwnerId names a live record owned by the same rail is
/// bound as "unit". Any other source keeps only its handle. The run snapshots the owner's
/// centerline and bottom datum, and Emit runs with old set to null under WithoutUpdates.
/// </summary>
public static void Create(){Guard(() => {var doc=Application.DocumentManager.MdiActiveDocument; var owner=Workflow.Pick(false,null); if(owner==null||owner.Name!="Rail") throw new ArgumentException("Select Rail."); var cs=doc.Editor.GetSelection(new PromptSelectionOptions{MessageForAdding="\nSelect source entities: "},new Autodesk.AutoCAD.EditorInput.SelectionFilter(new TypedValue[]{new TypedValue((int)DxfCode.Start,"CIRCLE,LWPOLYLINE,INSERT,3DSOLID")})); if(cs.Status!=PromptStatus.OK)return; var run=new XElement("Run",new XAttribute("Id",Guid.NewGuid().ToString("D")),new XAttribute("OwnerId",(string)owner.Attribute("Id")),new XAttribute("Centerline",Workflow.ReadDouble(owner,"CenterlineOffset",0)),new XAttribute("PlacementY",Workflow.ReadDouble(owner,"BottomDatumOffset",0))); var sources=new XElement("Sources"); using(var tr=doc.Database.TransactionManager.StartTransaction()){foreach(ObjectId id in cs.Value.GetObjectIds()){var e=(Entity)tr.GetObject(id,OpenMode.ForRead); if(Persistence.Get(tr,e,Tag)!=null)throw new ArgumentException("Source cannot be owned."); if(e.Layer.EndsWith("Rail")||e.Layer.EndsWith("Flange")) throw new ArgumentException("Source cannot be a rail or flange."); var node=new XElement("Source",new XAttribute("Handle",e.Handle.ToString())); var d=Workflow.Data(tr,e); var o=Persistence.Get(tr,e,"OwnerId"); if(d!=null){if((string)d.Attribute("Id")!=(string)owner.Attribute("Id"))throw new ArgumentException("Already owned by another parent."); BindSource(doc.Database,tr,node,d,e,"standalone");}else if(o!=null){var one=LiveRecords.Read(doc.Database,"WELROZOLiveRecord").First(x=>(string)x.Attribute("Id")==o); if((string)one.Attribute("OwnerId")!=(string)owner.Attribute("Id"))throw new ArgumentException("Invalid unit ownership."); BindSource(doc.Database,tr,node,one,e,"unit");} sources.Add(node);}} run.Add(sources); if(!EditSettings(run))return; LiveEngine.WithoutUpdates(()=>Emit(doc.Database,run,null));});}
/// <summary>
/// Stores the source's position within its layer rather than its handle. For example, children A,
/// B, C on the source layer with source B give LayerIndex 1 and LayerTotal 3, so Emit can find the
/// replacement after the owner regenerates.
/// </summary>
static void BindSource(Database db,Transaction tr,XElement node,XElement record,Entity entity,string kind){var handles=LayerHandles(db,tr,record,entity.Layer); int index=handles.IndexOf(entity.Handle.ToString()); if(index<0)throw new ArgumentException("Source is not a child of its owner."); node.SetAttributeValue("Unit",kind); node.SetAttributeValue("OwnerId",(string)record.Attribute("Id")); node.SetAttributeValue("Layer",entity.Layer); node.SetAttributeValue("LayerIndex",index); node.SetAttributeValue("LayerTotal",handles.Count);}
/// <summary>
/// Keeps the order of the record's Handles element and skips handles that fail to resolve, are
/// erased, or are not entities on the given layer.
/// </summary>
static List<string> LayerHandles(Database db,Transaction tr,XElement record,string layer){var handles=new List<string>(); foreach(var child in record.Element("Handles").Elements()){ObjectId id; try{id=LiveRecords.Resolve(db,child.Value);}catch(Autodesk.AutoCAD.Runtime.Exception){continue;} if(id.IsErased)continue; var e=tr.GetObject(id,OpenMode.ForRead) as Entity; if(e!=null&&e.Layer==layer)handles.Add(child.Value);} return handles;}
/// <summary>
/// Defaults are read from the run itself, so editing an existing run shows its current values.
/// </summary>
static bool EditSettings(XElement run){using(var form=new SettingsForm("Live Wrap",false)){var tab=form.Tab("Wrap");
 form.AddCheck(tab,"CreateLoftedSolid","Create lofted solid",Workflow.ReadBool(run,"CreateLoftedSolid",false),20);
 form.AddCheck(tab,"KeepSections","Keep section entities",Workflow.ReadBool(run,"KeepSections",true),65);
 form.AddCheck(tab,"CreateExtrusion","Create extrusion",Workflow.ReadBool(run,"CreateExtrusion",false),255);
 form.AddNumber(tab,"ExtrusionHeight","Extrusion height",Workflow.ReadDouble(run,"ExtrusionHeight",8),0.1,1000,300);
 // The choice index is stored as a number; Emit treats 1 as Center and anything else as Bottom.
 form.AddChoice(tab,"SectionAnchor",new string[]{"Bottom","Center"},(int)Workflow.ReadDouble(run,"SectionAnchor",1),112);
 form.Help(tab,"Sections are placed along the rail at their offset from the centerline.",175);
 if(Application.ShowModalDialog(form)!=WF.DialogResult.OK)return false;
 // Every value the form reports under "Settings" overwrites the matching run attribute; on cancel
 // the run is left untouched.
 foreach(var a in form.Values("Settings").Attributes())run.SetAttributeValue(a.Name,a.Value);
 return true;}}
/// <summary>
/// The picked entity must both carry the run's Tag and be listed in that run's Handles. Settings
/// are edited on a copy, so a cancelled dialog leaves the stored run unchanged, and Emit receives
/// the original to replace.
/// </summary>
public static void Edit(){Guard(() => {var doc=Application.DocumentManager.MdiActiveDocument; var picked=doc.Editor.GetEntity("\nSelect Live Wrap: "); if(picked.Status!=PromptStatus.OK)return; string owner; using(var tr=doc.Database.TransactionManager.StartTransaction()) owner=Persistence.Get(tr,tr.GetObject(picked.ObjectId,OpenMode.ForRead),Tag); var run=LiveRecords.Read(doc.Database,Store).FirstOrDefault(d=>(string)d.Attribute("Id")==owner); if(run==null||!run.Element("Handles").Elements().Any(d=>d.Value==picked.ObjectId.Handle.ToString())) throw new ArgumentException("Select a child of a live wrap."); var edited=new XElement(run); if(EditSettings(edited))Emit(doc.Database,edited,run);});}
/// <summary>
/// Circles, polylines and block references are rebuilt as new objects, and only solids use Clone.
/// The block reference is created at the origin and then given the source's BlockTransform, which
/// reproduces its position, rotation and scale. Color and linetype scale are copied onto every
/// result.
/// </summary>
static Entity CloneSection(Entity d){Entity e; var c=d as Circle; var p=d as Polyline; var b=d as BlockReference; if(c!=null)e=new Circle(c.Center,c.Normal,c.Radius){Thickness=c.Thickness}; else if(p!=null){var n=new Polyline(); for(int i=0;i<p.NumberOfVertices;i++)n.AddVertexAt(i,p.GetPoint2dAt(i),p.GetBulgeAt(i),p.GetStartWidthAt(i),p.GetEndWidthAt(i)); n.Closed=p.Closed;n.Normal=p.Normal;n.Elevation=p.Elevation;n.Thickness=p.Thickness;e=n;} else if(b!=null){if(b.AttributeCollection.Count>0)throw new ArgumentException("Referenced block attributes are not supported."); e=new BlockReference(Point3d.Origin,b.BlockTableRecord);e.TransformBy(b.BlockTransform);} else if(d is Solid3d)e=(Entity)d.Clone(); else throw new ArgumentException("Referenced entity type is not supported."); e.Color=d.Color;e.LinetypeScale=d.LinetypeScale;return e;}
/// <summary>
/// The result and descriptions lists stay index-aligned; clones tracks every copy so the catch can
/// dispose any that never reached the database.
/// </summary>
public static void Emit(Database db,XElement run,XElement old){LicenseManager.RequireLicense();
var set=Workflow.ReadSet(db,(string)run.Attribute("OwnerId")); using(var model=Workflow.ReadModel(db,set)){
var result=new List<Entity>();var descriptions=new List<string>();var clones=new List<Entity>();
try{using(var tr=db.TransactionManager.StartTransaction()){
var ordered=new List<Tuple<double,Entity>>();Type loftType=null;int loftVertices=-1;
foreach(var source in run.Element("Sources").Elements("Source")){
 string h=(string)source.Attribute("Handle"),unit=(string)source.Attribute("Unit");ObjectId id;Entity raw;
 // Bound sources look up their current handle by LayerIndex and throw if the owner's layer now
 // holds a different number of children.
 if(unit!=null){var set2=unit=="standalone"?Workflow.ReadSet(db,(string)source.Attribute("OwnerId")):LiveRecords.Read(db,"WELROZOLiveRecord").First(s=>(string)s.Attribute("Id")==(string)source.Attribute("OwnerId"));
  var handles=LayerHandles(db,tr,set2,(string)source.Attribute("Layer"));
  if(handles.Count!=(int)source.Attribute("LayerTotal"))throw new ArgumentException("Layer membership changed.");
  h=handles[(int)source.Attribute("LayerIndex")];source.SetAttributeValue("Handle",h);}id=LiveRecords.Resolve(db,h);if(id.IsErased)throw new ArgumentException("Source entity was erased.");raw=(Entity)tr.GetObject(id,OpenMode.ForRead);Point3d local; var blockRef=raw as BlockReference; var c=raw as Circle; var poly=raw as Polyline;
 // The reference point is the block position or circle center. For closed polylines it is the
 // bounding-box center, or the bottom Y when SectionAnchor is 0; with extents Y 2..6 this gives 4
 // or 2. Solids always use bottom Y, and open polylines are rejected.
 if(blockRef!=null)local=blockRef.Position;else if(c!=null)local=c.Center;else if(poly!=null&&poly.Closed){var ex=poly.GeometricExtents;local=new Point3d((ex.MinPoint.X+ex.MaxPoint.X)/2,Workflow.ReadDouble(run,"SectionAnchor",1)==1?(ex.MinPoint.Y+ex.MaxPoint.Y)/2:ex.MinPoint.Y,(ex.MinPoint.Z+ex.MaxPoint.Z)/2);}else if(raw is Solid3d){var ex=raw.GeometricExtents;local=new Point3d((ex.MinPoint.X+ex.MaxPoint.X)/2,ex.MinPoint.Y,(ex.MinPoint.Z+ex.MaxPoint.Z)/2);}else throw new ArgumentException("Source reference point could not be determined.");
 // Unbound sources use the run's snapshot while bound ones use the owner's current values. With
 // X=12, centerline 2 and direction sign 1 the offset is 10; with sign -1 it is -10 and fails the
 // range check.
 double originX=unit==null?Workflow.ReadDouble(run,"Centerline",0):Workflow.ReadDouble(set,"CenterlineOffset",0),originY=unit==null?Workflow.ReadDouble(run,"PlacementY",0):Workflow.ReadDouble(set,"BottomDatumOffset",0); double origin=(local.X-originX)*MirrorHelpers.GetDirectionSign(set);double off=origin;
 // Allows 0.01 of tolerance beyond either end of the plan.
 if(off<-.01||off>model.Plan.Length+.01)throw new ArgumentException("Source entity is outside the supported rail-owner range.");
 // The tangent is flattened to the horizontal plane before normalizing, so the placement ignores
 // plan slope.
 var P=model.Plan.At(off);var T=model.Plan.Tangent(off);T=new Vector3d(T.X,T.Y,0).GetNormal();
 // The source's drawing Y above the datum becomes elevation above the model's base Z.
 var B=new Point3d(P.X,P.Y,model.BaseZ+local.Y-originY);
 LivePathExtensions.CheckSpan(model,off,raw.GeometricExtents.MaxPoint.X-raw.GeometricExtents.MinPoint.X,5); // Source X extent.
 // Maps the reference point to B, drawing X to the signed tangent, drawing Y to world Z and
 // drawing Z to the signed horizontal perpendicular of the rail.
 var e=CloneSection(raw);clones.Add(e); e.TransformBy(Matrix3d.AlignCoordinateSystem(local,Vector3d.XAxis,Vector3d.YAxis,Vector3d.ZAxis,B,T*MirrorHelpers.GetDirectionSign(set),Vector3d.ZAxis,T.CrossProduct(Vector3d.ZAxis)*MirrorHelpers.GetDirectionSign(set)));
 // The profile copy is shifted back by half the height before extruding, so the solid is centered
 // on the section plane; with height 8 it spans -4 to +4 along the normal.
 if(Workflow.ReadBool(run,"CreateExtrusion",false)&&!(e is BlockReference)&&!(e is Solid3d)){var sectionPoly=e as Polyline;var circle=e as Circle;var normal=sectionPoly!=null?sectionPoly.Normal:circle.Normal;double height=Workflow.ReadDouble(run,"ExtrusionHeight",8);using(var profile=(Entity)e.Clone()){
   profile.TransformBy(Matrix3d.Displacement(-normal*height/2));var s=new Solid3d();
   // The region is disposed right after extrusion; if anything fails, the unfinished solid is
   // disposed before rethrowing.
   try{using(var region=RailSolidBuilder.RegionOf(profile))s.CreateExtrudedSolid(region,normal*height,new SweepOptions());
   result.Add(s);descriptions.Add("WELROZO_WRAP_EXTRUSION");}
   catch{s.Dispose();throw;}
 }}
 ordered.Add(Tuple.Create(off,e));
 if(Workflow.ReadBool(run,"CreateLoftedSolid",false)&&Workflow.ReadBool(run,"CreateExtrusion",false))throw new ArgumentException("Enable either loft or extrusion, not both.");
 if(Workflow.ReadBool(run,"CreateLoftedSolid",false)){
   if(blockRef!=null||raw is Solid3d)throw new ArgumentException("Loft supports curve sections only.");
   // Loft sections must all share one runtime type, and polyline sections must also share a vertex
   // count.
   if(loftType==null)loftType=raw.GetType();else if(loftType!=raw.GetType())throw new ArgumentException("Loft sections must use one section type.");
   if(poly!=null){if(loftVertices<0)loftVertices=poly.NumberOfVertices;else if(loftVertices!=poly.NumberOfVertices)throw new ArgumentException("Loft polyline sections must have matching topology.");}
 }
}
// Sections are sorted by rail offset before lofting. Offsets closer than 0.001, such as 3.0 and
// 3.0005, are rejected. The loft is non-twisting, smooth and open, and a result with zero or
// negative volume is treated as a failure.
ordered=ordered.OrderBy(o=>o.Item1).ToList();if(Workflow.ReadBool(run,"CreateLoftedSolid",false)){if(ordered.Count<2)throw new ArgumentException("Loft needs at least two sections.");for(int i=1;i<ordered.Count;i++)if(ordered[i].Item1-ordered[i-1].Item1<.001)throw new ArgumentException("Loft sections need distinct offsets.");var solid=new Solid3d();result.Add(solid);descriptions.Add("WELROZO_WRAP_LOFT");var options=new LoftOptionsBuilder(new LoftOptions{});options.NoTwist=true;options.Ruled=false;options.Closed=false;solid.CreateLoftedSolid(ordered.Select(o=>o.Item2).ToArray(),new Entity[0],null,options.ToLoftOptions());if(solid.MassProperties.Volume<=0)throw new ArgumentException("Loft did not produce a valid solid.");}
// Sections are kept unless lofting is on and KeepSections is off, in which case they are disposed
// here.
foreach(var o in ordered){if(!Workflow.ReadBool(run,"CreateLoftedSolid",false)||Workflow.ReadBool(run,"KeepSections",true)){result.Add(o.Item2);descriptions.Add("WELROZO_WRAP");}else o.Item2.Dispose();}
 // Persists the run and its entities under Store, replacing the previous run's output when old is
 // given.
 LiveRecords.Replace(db,tr,Store,Tag,run,old,result,descriptions,"WELROZO Rail Viaduct");
 // Stamps the results with a frame at the plan start, at base Z, aligned with the start tangent.
 LiveParts.Stamp(db,tr,result,descriptions,(string)run.Attribute("Id"),LiveParts.Frame(new Point3d(model.Plan.Start.X,model.Plan.Start.Y,model.BaseZ),model.Plan.Tangent(0)));
 // Only entities still outside the database and not yet disposed are released; Distinct prevents
 // disposing sections twice, since they appear in both lists.
 tr.Commit();}}catch{foreach(var e in result.Concat(clones).Distinct())if(e.ObjectId.IsNull&&!e.IsDisposed)e.Dispose();throw;}
}}
}
}
