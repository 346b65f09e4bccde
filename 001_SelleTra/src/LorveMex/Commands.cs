/*
 * Measures a picked 3D solid from its four longest edges and then draws and tags a profile
 * polyline; a second command exports either such a solid or a tagged polyline. The measuring
 * command reads the solid's boundary edges, samples each as points, and keeps the four clearly
 * longest, each resampled into equal height steps. It passes those four to Geometry.Measure, shows
 * the summary in a modal dialog, and on confirmation draws Geometry.Profile at a picked point. The
 * profile carries the measurement XML in an Xrecord under its extension dictionary. The export
 * command accepts a solid with a stored recipe whose volume still matches, or a closed polyline
 * holding that Xrecord, and writes the polyline alone to a millimetre DXF file.
 */
using System.Globalization; using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using SelleTra;
using Licensing;
using UiText;
namespace LorveMex;
public sealed class Commands
{
 const string Tag="LorveMexTrial";
 /// <summary>
 /// Point count per sampled curve, endpoints included, so the parameter range is split into 8192
 /// equal steps.
 /// </summary>
 const int Samples=8193;
 /// <summary>
 /// Samples at equal parameter steps, not equal arc length; unbounded, NaN or empty intervals are
 /// rejected before any evaluation.
 /// </summary>
 static Point3d[] Sample(Curve3d c){using Interval i=c.GetInterval();
 var a=i.LowerBound;var b=i.UpperBound;
 if(double.IsInfinity(a)||double.IsInfinity(b)||double.IsNaN(a)||double.IsNaN(b)||b<=a)throw new ArgumentException(StringTable.GetCachedString438());
 var p=new Point3d[Samples];
 for(int k=0;k<p.Length;k++)p[k]=c.EvaluatePoint(a+(b-a)*k/(p.Length-1));
 return p;}
 /// <summary>
 /// Sums chord lengths, so it approximates the true length of curved edges.
 /// </summary>
 static double Length(Point3d[] p){double s=0;for(int i=1;i<p.Length;i++)s+=p[i].DistanceTo(p[i-1]);return s;}
 /// <summary>
 /// Reverses the caller's array in place so Z rises, then requires a total rise of at least 0.001
 /// and strictly rising Z. It returns a new array of the same length at equal Z steps, interpolated
 /// linearly between neighbours. Example: Z values 0, 1, 3 give targets 0, 1.5, 3; for 1.5 the
 /// segment index moves to 1, r=(1.5-1)/(3-1)=0.25, so the point lies a quarter of the way from the
 /// second to the third point.
 /// </summary>
 static Point3d[] AlignByRise(Point3d[] p){if(p[^1].Z<p[0].Z)Array.Reverse(p);
 double t=p[^1].Z-p[0].Z;if(t<.001)throw new ArgumentException(StringTable.GetCachedString439());
 for(int i=1;i<p.Length;i++)if(p[i].Z<=p[i-1].Z)throw new ArgumentException(StringTable.GetCachedString440());
 var q=new Point3d[p.Length];int s=0;
 // The segment index only moves forward because targets rise, and its cap at Length-2 keeps s+1 in
 // range.
 for(int i=0;i<q.Length;i++){double z=p[0].Z+t*i/(q.Length-1);while(s<p.Length-2&&p[s+1].Z<z)s++;
 double r=(z-p[s].Z)/(p[s+1].Z-p[s].Z);q[i]=p[s]+(p[s+1]-p[s])*r;}
 return q;}
 /// <summary>
 /// Straight edges need only their two vertices. Other curves must start and end within 0.001 of
 /// the vertices, in either direction, since AlignByRise fixes the orientation later.
 /// </summary>
 static Point3d[] SampleEdge(Curve3d curve,Point3d start,Point3d end){
  if(curve is LinearEntity3d)return new Point3d[]{start,end};
  var p=Sample(curve);double direct=p[0].DistanceTo(start)+p[^1].DistanceTo(end),back=p[0].DistanceTo(end)+p[^1].DistanceTo(start);
  if(Math.Min(direct,back)>.001)throw new ArgumentException(StringTable.GetCachedString441());
  return p;}
 /// <summary>
 /// Each edge's curve is unwrapped from ExternalCurve3d when needed. The solid must have exactly 12
 /// edges.
 /// </summary>
 static List<Point3d[]> Extract(Solid3d solid){var e=new List<Point3d[]>();
  using(var brep=new Brep(solid)){foreach(var edge in brep.Edges){using(edge){using(var s=edge.Vertex1)
  using(var t=edge.Vertex2)using(var c=edge.Curve){
  var ext=c as ExternalCurve3d;if(ext!=null){using(var n=ext.NativeCurve)e.Add(SampleEdge(n,s.Point,t.Point));}else e.Add(SampleEdge(c,s.Point,t.Point));}}}}
  if(e.Count!=12)throw new ArgumentException(StringTable.GetCachedString442());
  // The fifth-longest edge must be at most a quarter of the fourth; with a fourth edge of 3000, a
  // fifth of 700 passes and one of 800 throws.
  e=e.OrderByDescending(Length).ToList();if(Length(e[4])>Length(e[3])*.25)throw new ArgumentException(StringTable.GetCachedString443());
  return e.Take(4).Select(AlignByRise).ToList();}
 [CommandMethod("LORVEMEX")]public void Run(){if(!LicenseManager.CheckLicense())return;var d=Application.DocumentManager.MdiActiveDocument;if(d==null)return;var e=d.Editor;
  // Drawing units must be millimetres before any prompt.
  try{if(d.Database.Insunits!=UnitsValue.Millimeters)throw new ArgumentException(StringTable.GetCachedString444());
  var prompt=new PromptEntityOptions(StringTable.GetCachedString445());prompt.SetRejectMessage(StringTable.GetCachedString446());
  prompt.AddAllowedClass(typeof(Solid3d),true);var r=e.GetEntity(prompt);if(r.Status!=PromptStatus.OK)return;
  // The transaction is only read from and is never committed. The 0.25 argument is passed as
  // given.
  Measurements m;using(var tr=d.Database.TransactionManager.StartTransaction())m=Geometry.Measure(Extract((Solid3d)tr.GetObject(r.ObjectId,OpenMode.ForRead)),0.25);
  e.WriteMessage(StringTable.GetCachedString447()+m.Summary());
  // Cancel or closing the dialog returns before any point prompt or database change.
  using(var f=new System.Windows.Forms.Form()){f.Text=StringTable.GetCachedString448();f.ClientSize=new System.Drawing.Size(650,415);
  f.StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;f.Font=new System.Drawing.Font(StringTable.GetString193(),10);
  // Every occurrence of the console message prefix is turned into a line break for the text box.
  var s=new System.Windows.Forms.TextBox{Multiline=true,ReadOnly=true,ScrollBars=System.Windows.Forms.ScrollBars.Vertical,Text=m.Summary().Replace(StringTable.GetCachedString447(),Environment.NewLine),Location=new System.Drawing.Point(20,20),Size=new System.Drawing.Size(610,320)};
  f.Controls.Add(s);var ok=new System.Windows.Forms.Button{Text=StringTable.GetCachedString449(),Location=new System.Drawing.Point(390,360),Size=new System.Drawing.Size(240,36),DialogResult=System.Windows.Forms.DialogResult.OK};
  var no=new System.Windows.Forms.Button{Text=StringTable.GetString318(),Location=new System.Drawing.Point(270,360),Size=new System.Drawing.Size(105,36),DialogResult=System.Windows.Forms.DialogResult.Cancel};
  f.Controls.Add(ok);f.Controls.Add(no);f.CancelButton=no;if(Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f)!=System.Windows.Forms.DialogResult.OK)return;}
  var point=e.GetPoint(StringTable.GetCachedString450());if(point.Status!=PromptStatus.OK)return;
  // Creates the target layer with ACI colour 3 only if it does not exist yet.
  using(var tr=d.Database.TransactionManager.StartTransaction()){var layers=(LayerTable)tr.GetObject(d.Database.LayerTableId,OpenMode.ForRead);if(!layers.Has(StringTable.GetCachedString451())){
  layers.UpgradeOpen();var l=new LayerTableRecord{Name=StringTable.GetCachedString451()};l.Color=Color.FromColorIndex(ColorMethod.ByAci,3);layers.Add(l);tr.AddNewlyCreatedDBObject(l,true);}
  var bt=(BlockTable)tr.GetObject(d.Database.BlockTableId,OpenMode.ForRead);var ms=(BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace],OpenMode.ForWrite);
  // The extension dictionary is created after the polyline is appended, once it belongs to the
  // database.
  var poly=Geometry.Profile(m,point.Value);poly.Layer=StringTable.GetCachedString451();ms.AppendEntity(poly);tr.AddNewlyCreatedDBObject(poly,true);poly.CreateExtensionDictionary();
  var d2=(DBDictionary)tr.GetObject(poly.ExtensionDictionary,OpenMode.ForWrite);var x=new Xrecord();d2.SetAt(StringTable.GetCachedString452(),x);tr.AddNewlyCreatedDBObject(x,true);
  // Splits the unformatted XML into group-code-1 strings of at most 240 characters; a
  // 500-character text gives 240, 240 and 20.
  string t=m.Xml().ToString(SaveOptions.DisableFormatting);var chunks=new List<TypedValue>();for(int i=0;i<t.Length;i+=240)chunks.Add(new TypedValue(1,t.Substring(i,Math.Min(240,t.Length-i))));
  using(var b=new ResultBuffer(chunks.ToArray()))x.Data=b;tr.Commit();}
  e.WriteMessage(StringTable.GetCachedString453(),m.Thickness);
  }catch(System.Exception ex){e.WriteMessage(StringTable.GetCachedString454()+ex.Message);}}
 [CommandMethod("JSDLIVEFLATDXF")]public void Export(){if(!LicenseManager.CheckLicense())return;var d=Application.DocumentManager.MdiActiveDocument;if(d==null)return;
  try{
   var prompt=new PromptEntityOptions(StringTable.GetCachedString455());prompt.SetRejectMessage(StringTable.GetCachedString456());
   prompt.AddAllowedClass(typeof(Polyline),true);prompt.AddAllowedClass(typeof(Solid3d),true);var r=d.Editor.GetEntity(prompt);if(r.Status!=PromptStatus.OK)return;
   Polyline source;using(var tr=d.Database.TransactionManager.StartTransaction()){
    // When the recipe is present, the solid's volume must be within 0.01 of the stored value, and
    // StairBuilder.ExportDrawing does the export in place of the DXF path below.
    var ent=tr.GetObject(r.ObjectId,OpenMode.ForRead)as Entity;var recipe=Persistence.Get(tr,ent,StringTable.GetCachedString457());
    if(recipe!=null){var root=XElement.Parse(recipe);var solid=ent as Solid3d;if(solid==null||Math.Abs(solid.MassProperties.Volume-Workflow.ReadDouble(root,StringTable.GetCachedString458(),0))>.01)
      throw new ArgumentException(StringTable.GetCachedString459());StairBuilder.ExportDrawing(recipe);return;}
    var p=ent as Polyline;if(p==null)throw new ArgumentException(StringTable.GetCachedString460());
    // Only closed polylines carrying the Xrecord key that LORVEMEX writes are accepted. The clone
    // lets the geometry be used after the transaction ends.
    if(!p.Closed||p.ExtensionDictionary.IsNull)throw new ArgumentException(StringTable.GetCachedString461());
    if(!((DBDictionary)tr.GetObject(p.ExtensionDictionary,OpenMode.ForRead)).Contains(StringTable.GetCachedString452()))
      throw new ArgumentException(StringTable.GetCachedString462());source=(Polyline)p.Clone();}
   using(source){
   using(var save=new System.Windows.Forms.SaveFileDialog{Filter=StringTable.GetCachedString463(),FileName=StringTable.GetCachedString464(),OverwritePrompt=true}){
   if(save.ShowDialog()!=System.Windows.Forms.DialogResult.OK)return;
   // Builds a separate in-memory database and copies only vertices and bulges. Widths become zero,
   // elevation is zero and the layer is replaced. Units are set to millimetres before DxfOut
   // writes with precision 16.
   using(var db=new Database(true,true)){using(var tr=db.TransactionManager.StartTransaction()){var bt=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead);
   var ms=(BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace],OpenMode.ForWrite);var poly=new Polyline(source.NumberOfVertices);
   for(int i=0;i<source.NumberOfVertices;i++)poly.AddVertexAt(i,source.GetPoint2dAt(i),source.GetBulgeAt(i),0,0);poly.Closed=true;poly.Elevation=0;
   poly.Layer=StringTable.GetString47();ms.AppendEntity(poly);tr.AddNewlyCreatedDBObject(poly,true);db.Insunits=UnitsValue.Millimeters;tr.Commit();}db.DxfOut(save.FileName,16,DwgVersion.AC1024);}}
   d.Editor.WriteMessage(StringTable.GetCachedString465());
  }}
  catch(System.Exception ex){d.Editor.WriteMessage(StringTable.GetCachedString466()+ex.Message);}}}
