/*
 * Keeps split blanks on the results layer in step with the stair profile they were cut from, and
 * provides the helpers that cut a profile into a vertical strip. RefreshLinkedBlanks reads each
 * blank's stored link XML. If the source pitch signature is unchanged, it only refreshes fixings
 * and the detail block. Otherwise it re-cuts the saved station range with ClipProfile and
 * SplitBlank, moves the result by the saved offset, and rewrites the blank's vertices and saw-cut
 * lines. Each blank gets its own transaction, and exceptions are caught per blank, so a failure on
 * one does not undo work already committed on others.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using UiText;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SelleTra
{
public partial class StringerFabricationCommands
{
// Refreshes every split blank cut from this profile. A blank whose source
// pitch is unchanged only gets its fixings and split detail refreshed;
// otherwise its imposed cut is regenerated on the new geometry where it is
// still valid, and the saw-cut lines are redrawn.
public static void RefreshLinkedBlanks(Database db,Transaction outer,BlockTableRecord space,
XElement set,List<Polyline> profiles,Model model)
{
// Without a profile id on the set, or with no candidate profiles, no blank can be matched.
string profile=(string)set.Attribute(StringTable.GetString33());
if(string.IsNullOrEmpty(profile)||profiles.Count==0)return;
// Snapshot the ids so transaction activity inside this loop cannot
// invalidate the ObjectIdCollection being enumerated.
ObjectId[] allIds=space.Cast<ObjectId>().ToArray();
Editor ed=AcAp.DocumentManager.MdiActiveDocument.Editor;
foreach(ObjectId id in allIds)
{
try
{
// This cheap read-only probe in the outer transaction skips non-blank entities before a per-blank
// transaction is opened.
Polyline probe=outer.GetObject(id,OpenMode.ForRead)as Polyline;
if(probe==null||probe.Layer!=StringTable.GetResultsLayer())
continue;
if(Persistence.Get(outer,probe,StringTable.GetClipLinkKey())==null)continue;
// Any continue or exception before Commit disposes this transaction uncommitted, rolling back
// partial edits to this blank only.
using(Transaction tr=db.TransactionManager.StartTransaction())
{
// The entity is reopened and rechecked inside tr so every read and write below belongs to this
// transaction.
Polyline poly=tr.GetObject(id,OpenMode.ForRead)as Polyline;
if(poly==null||poly.Layer!=StringTable.GetResultsLayer())continue;
string prior=Persistence.Get(tr,poly,StringTable.GetClipLinkKey());
if(prior==null)continue;
XElement link=XElement.Parse(prior);
if((string)link.Attribute(StringTable.GetCachedString546())!=profile)continue;
// Exactly one profile must carry the stored source handle; zero or several leaves the blank
// untouched.
List<Polyline> matching=profiles.Where(p=>(string)link.Attribute(StringTable.GetSourceHandleKey())==p.Handle.ToString()).ToList();
if(matching.Count!=1)
{
ed.WriteMessage("\nSplit blank "+poly.Handle+
": source profile missing or duplicated; blank left unchanged.");
continue;
}
Polyline profile0=matching[0];
string solvedPitch=LivePitch.Signature(profile0);
// An equal pitch signature means the source geometry is unchanged, so the cut itself needs no
// regeneration.
if((string)link.Attribute(StringTable.GetSourcePitchKey())==solvedPitch)
{
// A missing or empty stored fixing signature counts as "", so any set with fixings triggers the
// refresh; the temporary clip is disposed because it never enters the database.
if((string.IsNullOrEmpty((string)link.Attribute(StringTable.GetFixingSignatureKey()))?"":(string)link.Attribute(StringTable.GetFixingSignatureKey()))!=BalustradeFixingLink.SerializeChildXml(set))
{
double savedLo=Workflow.ReadDouble(link,StringTable.GetLowStationKey(),0),savedHi=Workflow.ReadDouble(link,StringTable.GetHighStationKey(),0);
using(Polyline savedClip=ClipProfile(profile0,savedLo,savedHi))
RefreshBlankFixings(db,tr,space,allIds,poly,savedClip,set,link);
Persistence.Set(tr,poly,StringTable.GetClipLinkKey(),link.ToString(SaveOptions.DisableFormatting));
}
RefreshSplitDetail(db,tr,space,poly,model,set,link);
tr.Commit();
continue;
}
// The blank is only reshaped if its own shape still matches the signature recorded when it was cut
// and it is a valid flat outline.
if((string)link.Attribute(StringTable.GetBlankPitchKey())!=LivePitch.Signature(poly)||!ValidFlatOutline(poly))
{
ed.WriteMessage("\nSplit blank "+poly.Handle+
": source pitch changed; its imposed cut was preserved.");
continue;
}
double preservedLo=Workflow.ReadDouble(link,StringTable.GetLowStationKey(),0), preservedHi=Workflow.ReadDouble(link,StringTable.GetHighStationKey(),0);
// A required split strictly inside the saved range, with a 1e-6 margin, would fall within this
// blank; e.g. range 0–1200 rejects a split at 600 but not one at 1200.
if(RequiredSplits(db,tr,profile0).Any(c=>c>preservedLo+1e-6&&c<preservedHi-1e-6))
{
ed.WriteMessage("\nSplit blank "+poly.Handle+
": required transition is now internal; imposed cut was preserved.");
continue;
}
// The cut is rebuilt from its stored start, end and fill flag, with direction taken from whether
// the set is mirrored.
var preserved=new SplitPart{Start=Workflow.ReadDouble(link,StringTable.GetCachedString693(),0),End=Workflow.ReadDouble(link,StringTable.GetCachedString694(),0),
FillSaw=Workflow.ReadBool(link,StringTable.GetFillSawKey(),false),UphillLeft=global::Stairs.MirrorHelpers.IsMirroredElement(set)};
using(Polyline clipped=ClipProfile(profile0,preservedLo,preservedHi))
{
List<Line> oldRuledSaw;
List<Line> oldFlatSaw;
string splitWarn;
using(var regenerated=SplitBlank(clipped,preserved,out oldRuledSaw,
out oldFlatSaw,out splitWarn))
{try{
if(regenerated==null)
{ed.WriteMessage("\nSplit blank "+poly.Handle+
": preserved rolled cut is no longer valid for new geometry - "+splitWarn);continue;}
// Regenerated geometry is in profile coordinates; the saved offset moves it onto the drawn blank,
// e.g. offset X 5000 takes a vertex at x=300 to 5300.
var originShift=Matrix3d.Displacement(new Vector3d(
Workflow.ReadDouble(link,StringTable.GetOffsetXKey(),0),Workflow.ReadDouble(link,StringTable.GetOffsetYKey(),0),0));
regenerated.TransformBy(originShift);
poly.UpgradeOpen();
// Vertices are overwritten in place so the blank keeps its handle and attached data: with 6 old
// and 8 new, 0–5 are set and 6–7 added; with 8 old and 6 new, 6–7 are removed below.
for(int i=0;i<regenerated.NumberOfVertices;i++)
{
if(i<poly.NumberOfVertices)
{
poly.SetPointAt(i,regenerated.GetPoint2dAt(i));
poly.SetBulgeAt(i,regenerated.GetBulgeAt(i));
}
else
poly.AddVertexAt(i,regenerated.GetPoint2dAt(i),regenerated.GetBulgeAt(i),0,0);
}
while(poly.NumberOfVertices>regenerated.NumberOfVertices)
poly.RemoveVertexAt(poly.NumberOfVertices-1);
string key=poly.Handle.ToString();
// Old saw lines are found by their stored source key equal to this blank's handle; ids in the
// snapshot may already be erased, hence the check.
foreach(ObjectId eid in allIds)
{
if(eid.IsErased)continue;
Line line=tr.GetObject(eid,OpenMode.ForRead)as Line;
if(line==null)continue;
if(line.Layer!=StringTable.GetFlatCutLayer()&&line.Layer!=StringTable.GetRuledCutLayer())continue;
if(Persistence.Get(tr,line,StringTable.GetSawSourceKey())!=key)continue;
line.UpgradeOpen();line.Erase();
}
BlockTableRecord sp=(BlockTableRecord)tr.GetObject(
space.ObjectId,OpenMode.ForWrite);
foreach(Line cut in oldRuledSaw.Concat(oldFlatSaw))
{
// The layer is picked by membership in the ruled list, so every other cut goes to the flat-cut
// layer.
string layer=oldRuledSaw.Contains(cut)
?StringTable.GetRuledCutLayer():StringTable.GetFlatCutLayer();
EnsureLayer(tr,db,layer);
cut.TransformBy(originShift);
sp.AppendEntity(cut);tr.AddNewlyCreatedDBObject(cut,true);
cut.Layer=layer;cut.ColorIndex=4;
Persistence.Set(tr,cut,StringTable.GetSawSourceKey(),key);
}
RefreshBlankFixings(db,tr,space,allIds,poly,clipped,set,link);
link.SetAttributeValue(StringTable.GetSourcePitchKey(),LivePitch.Signature(profile0));
link.SetAttributeValue(StringTable.GetBlankPitchKey(),LivePitch.Signature(poly));
Persistence.Set(tr,poly,StringTable.GetClipLinkKey(),link.ToString(SaveOptions.DisableFormatting));
RefreshSplitDetail(db,tr,space,poly,model,set,link);
// The bed warning is read before commit but printed after it, so it is only reported once the
// regeneration is saved.
string warn=BedWarning(poly.GeometricExtents);
tr.Commit();
if(warn.Length>0)
ed.WriteMessage("\nSplit blank "+key+StringTable.GetCachedString678()+warn);
}
finally
{
// Lines never appended still have a null ObjectId, e.g. when regenerated was null and the loop
// continued, so they are disposed here.
foreach(Line leftover in oldRuledSaw.Concat(oldFlatSaw))
if(leftover.ObjectId.IsNull)leftover.Dispose();
}
}
}
}
}
catch(System.Exception ex)
{ed.WriteMessage("\nException: "+ex.Message);}
}
}

/// <summary>
/// For number 7, thickness 12 and quantity 2 this gives side+"-007-12.0-Qty 2"; a thickness of
/// 12.345 becomes "12.35".
/// </summary>
static string FabMark(string side,int number,double thickness,int quantity)
{
return side+"-"+number.ToString("000",CultureInfo.InvariantCulture)+"-"+
thickness.ToString("0.0#",CultureInfo.InvariantCulture)+"-Qty "+quantity.ToString();
}
static bool ReadFabMark(string saved,out string side,out int index,
out double thickness,out int quantity)
{
// Needs exactly four ';'-separated fields: a known side code, a positive index, a positive finite
// invariant-culture thickness, and a positive quantity. On failure, the out values may be partly
// filled.
var p=(saved??"").Split(new[]{';'});
side="";index=quantity=0;thickness=0;
if(p.Length!=4)return false;
side=p[0];
if(!(side==StringTable.GetFirstSideCode()||side==StringTable.GetSecondSideCode()))return false;
return int.TryParse(p[1],out index)&&index>0&&
double.TryParse(p[2],NumberStyles.Float,CultureInfo.InvariantCulture,out thickness)&&
!double.IsInfinity(thickness)&&thickness>0&&
int.TryParse(p[3],out quantity)&&quantity>0;
}
static void RefreshSplitDetail(Database db,Transaction tr,BlockTableRecord space,
Polyline blank,Model model,XElement set,XElement link)
{
// Only blanks that already carry a split detail key and a readable fab mark are redrawn.
if(Workflow.Get(tr,blank,StringTable.GetSplitDetailKey())==null)return;
string side;int number,quantity;double thickness;
if(!ReadFabMark(Workflow.Get(tr,blank,StringTable.GetFabMarkKey()),out side,out number,out thickness,out quantity))return;
// The detail spans the saved stations shifted by the blank's X offset, so it lines up with the
// drawn blank.
double lo=Workflow.ReadDouble(link,StringTable.GetLowStationKey(),0),hi=Workflow.ReadDouble(link,StringTable.GetHighStationKey(),0),tx=Workflow.ReadDouble(link,StringTable.GetOffsetXKey(),0);
using(var info=global::App.FieldReset.FabDetailDrawer.BuildFabDetail(model,set,lo,hi,
Workflow.ReadDouble(set.Element(StringTable.GetString943()),StringTable.GetWidthKey(),model.Width),0))
global::App.FieldReset.FabDetailDrawer.DrawDetailBlock(db,tr,(BlockTableRecord)tr.GetObject(space.ObjectId,
OpenMode.ForWrite),blank,info,lo+tx,hi+tx,
FabMark(side,number,thickness,quantity),ViewCaption(tr,blank),false);
}
static bool IsLinkedSaw(Transaction tr,Polyline source)
{
// Results-layer entities are never linked saws; otherwise the flag defaults to false when absent.
if(source.Layer==StringTable.GetResultsLayer())return false;
XElement d=Workflow.Data(tr,source);return d!=null&&Workflow.ReadBool(d.Element(StringTable.GetString943()),StringTable.GetLinkedSawKey(),false);
}
// Which pieces between consecutive bounds lie on a rolled part of the route.
static bool[] RolledPieces(Database db,Transaction tr,Polyline source,double[] bounds)
{
// There is one flag per gap between bounds, all false when the source has no data of the expected
// kind.
var rolled=new bool[bounds.Length-1];
XElement d=Workflow.Data(tr,source);
if(d==null||d.Name!=StringTable.GetCachedString549())return rolled;
using(Model m=Workflow.ReadModel(db,d))
{
var breaks=LivePathExtensions.Breaks(m);
// No break at all means one uniform part, so one answer applies to
// every piece.
if(breaks.Count==0)
{
// With no breaks, every piece is rolled if any plan part is raked.
bool all=m.Plan.Parts.Any(p=>p.Rake);
for(int i=0;i<rolled.Length;i++)rolled[i]=all;
return rolled;
}
for(int i=0;i<rolled.Length;i++)
{
// Stations arrive drifted by float; compare with a tolerance.
double station=global::Stairs.MirrorHelpers.ReverseOffset(d,(bounds[i]+bounds[i+1])*0.5);
var reached=breaks.LastOrDefault(b=>b.Item1<=station+1e-4);
rolled[i]=!string.Equals(reached==null?breaks[0].Item2:reached.Item3,StringTable.GetCachedString420(),
StringComparison.OrdinalIgnoreCase);
}
}
return rolled;
}
// One row of the checklist, read into a typed part; any invalid cell
// rejects the whole row.
static bool ReadSplitPart(DataGridViewRow row,out SplitPart part)
{
// The side is trimmed and upper-cased before comparing with the two side codes.
part=new SplitPart{Side=Convert.ToString(row.Cells[0].Value).Trim().ToUpperInvariant(),
FillSaw=Convert.ToBoolean(row.Cells[7].Value)};
if(part.Side!=StringTable.GetFirstSideCode()&&part.Side!=StringTable.GetSecondSideCode())return false;
// Short-circuit validation in the current culture: number above 0, start and end within 0..MaxX,
// thickness in (0,1000], quantity above 0.
return int.TryParse(Convert.ToString(row.Cells[1].Value),out part.Number)&&part.Number>0&&
double.TryParse(Convert.ToString(row.Cells[3].Value),out part.Start)&&
part.Start>=0&&part.Start<=MaxX&&
double.TryParse(Convert.ToString(row.Cells[4].Value),out part.End)&&
part.End>=0&&part.End<=MaxX&&
double.TryParse(Convert.ToString(row.Cells[5].Value),out part.Thickness)&&
part.Thickness>0&&part.Thickness<=1000&&
int.TryParse(Convert.ToString(row.Cells[6].Value),out part.Quantity)&&
part.Quantity>0;
}
static Polyline Outline(List<Point2d> pts)
{
Polyline p=new Polyline();
// All edges are straight, since every bulge is zero.
for(int i=0;i<pts.Count;i++)p.AddVertexAt(i,pts[i],0,0,0);
p.Closed=true;
return p;
}
// Vertex chain from one crossing on one wall to the other, avoiding the
// two walls' vertices. A reflex cut corner makes that walk fail from one
// direction - it reaches a wall early and quits - so both directions are
// tried before giving up.
static List<Point2d> EndChain(List<Point2d> pts,int from,int to,int avoidA,int avoidB)
{
// The walk goes forward and then backward, at most Count steps each. For example, with 6 points,
// from 1 to 4 and avoiding 0 and 5, the forward pass yields 1,2,3,4.
foreach(int step in new[]{1,-1})
{
var chain=new List<Point2d>{pts[from]};
int at=from;
for(int n=0;n<pts.Count;n++)
{
at=(at+step+pts.Count)%pts.Count;
if(at==avoidA||at==avoidB)break;
chain.Add(pts[at]);
if(at==to)return chain;
}
}
return null;
}
// Parameter on segment i where the curve reaches x, found by bisection;
// the segment runs monotonically in X from a to b.
static double ParameterAtX(Polyline p,int i,double x,double a,double b)
{
// An x at either end returns the exact vertex parameter; otherwise 48 halvings narrow the bracket
// to 2^-48 of a segment.
if(Math.Abs(x-a)<1e-8)return i;
if(Math.Abs(x-b)<1e-8)return i+1;
double lo=i,hi=i+1;
for(int step=0;step<48;step++)
{
double mid=(lo+hi)*.5;
bool before=p.GetPointAtParameter(mid).X<x;
// For a segment running left to right, points before x move lo up; for right to left, the test is
// inverted.
if(before==(a<b))lo=mid;else hi=mid;
}
return(lo+hi)*.5;
}
static Polyline ClipProfile(Polyline source,double lo,double hi)
{
// A zero or reversed strip is rejected.
if(hi-lo<1e-6)throw new ArgumentException("Strip width must be positive.");
// Clip every segment to the strip between lo and hi; arcs are re-split at
// the wall crossing and keep a matching bulge.
var raw=new List<Tuple<Point2d,Point2d,double>>();
for(int i=0;i<source.NumberOfVertices;i++)
{
Point2d a=source.GetPoint2dAt(i),b=source.GetPoint2dAt((i+1)%source.NumberOfVertices);
double g=source.GetBulgeAt(i),q=Math.Atan(g);
// q is the quarter included angle, so |q| >= π/4 means a semicircle or more. The end tangents lie
// at chord angle ±2q, and a tangent running backward in X breaks monotonicity.
if(Math.Abs(g)>1e-9)
{
// Only arcs flatter than a semicircle that stay monotonic in X
// can be clipped this way.
if(Math.Atan2(b.Y-a.Y,b.X-a.X)is double probe3&&
(Math.Abs(a.X - b.X)<1e-8||Math.Abs(q)>=Math.PI/4
|| Math.Cos(probe3-2*q)*(b.X-a.X)<-1e-8
|| Math.Cos(probe3+2*q)*(b.X-a.X)<-1e-8))
throw new ArgumentException("Curved profile segment exceeds the supported flat-smoothing arc.");
}
// Vertical straight edges have no X range to clip, so each is kept whole if it lies within the
// strip.
if(Math.Abs(a.X-b.X)<1e-8)
{
if(a.X>=lo-1e-8&&a.X<=hi+1e-8&&a.GetDistanceTo(b)>1e-8)
raw.Add(Tuple.Create(a,b,0.0));
continue;
}
// The kept X range is ordered to follow the segment's own direction; keeping half of an arc with
// bulge tan(q) gives bulge tan(q/2).
double x0=Math.Max(lo,Math.Min(a.X,b.X)),x1=Math.Min(hi,Math.Max(a.X,b.X));
if(x1-x0<1e-8)continue;
double x1s=a.X<b.X?x0:x1,x2s=a.X<b.X?x1:x0;
double t0=ParameterAtX(source,i,x1s,a.X,b.X),t1=ParameterAtX(source,i,x2s,a.X,b.X);
Point3d p0=source.GetPointAtParameter(t0),p1=source.GetPointAtParameter(t1);
raw.Add(Tuple.Create(new Point2d(x1s,p0.Y),new Point2d(x2s,p1.Y),
Math.Tan(q*(t1-t0))));
}
Polyline p=new Polyline();
// Dispose the half-built polyline if anything below throws.
try{
int e1=0,e2=0;
// Consecutive clipped segments that do not meet may only be joined along a wall, by one straight
// edge per wall; any other gap fails.
for(int n=0;n<raw.Count;n++)
{
Tuple<Point2d,Point2d,double> s=raw[n],next=raw[(n+1)%raw.Count];
p.AddVertexAt(p.NumberOfVertices,s.Item1,s.Item3,0,0);
if(s.Item2.GetDistanceTo(next.Item1)>1e-6)
{
if(Math.Abs(s.Item2.X-lo)<1e-6&&Math.Abs(next.Item1.X-lo)<1e-6)e1++;
else if(Math.Abs(s.Item2.X-hi)<1e-6&&Math.Abs(next.Item1.X-hi)<1e-6)e2++;
else throw new ArgumentException("Cannot produce an unbroken cut profile.");
if(e1>1||e2>1)throw new ArgumentException("Split edge cannot contain hidden discontinuities.");
p.AddVertexAt(p.NumberOfVertices,s.Item2,0,0,0);
}
}
p.Closed=true;
// The final outline must also pass the flat-outline check, or the polyline is disposed and the
// error rethrown.
if(!ValidFlatOutline(p))throw new ArgumentException("Cut left/right edges do not join the start and end edges cleanly.");
return p;
}catch{p.Dispose();throw;}
}
// Outline through the given points that keeps the source's arcs: every
// edge matching a source arc edge, in either direction, gets its bulge.
static Polyline PreserveEdges(Polyline source,List<Point2d> pts)
{
// Every output edge is compared with every source arc; a reversed match negates the bulge because
// the direction flips.
Polyline p=Outline(pts);
for(int i=0;i<p.NumberOfVertices;i++)
{
Point2d a=p.GetPoint2dAt(i),b=p.GetPoint2dAt((i+1)%p.NumberOfVertices);
for(int j=0;j<source.NumberOfVertices;j++)
{
double g=source.GetBulgeAt(j);
if(Math.Abs(g)<1e-9)continue;
Point2d sa=source.GetPoint2dAt(j),sb=source.GetPoint2dAt((j+1)%source.NumberOfVertices);
if(a.GetDistanceTo(sa)<1e-7&&b.GetDistanceTo(sb)<1e-7){p.SetBulgeAt(i,g);break;}
if(a.GetDistanceTo(sb)<1e-7&&b.GetDistanceTo(sa)<1e-7){p.SetBulgeAt(i,-g);break;}
}
}
return p;
}
}
}
