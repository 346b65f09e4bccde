/*
 * Orders a set of closed bulge polylines into a single chain, one link per polygon. Each polygon
 * is split into two side paths between a straight front edge and a straight rear edge. The next
 * polygon is the one whose straight edge has an end on each side path. Arc and line helpers supply
 * segment lengths and the arc-length station where a point meets a side path. TraceLoop follows
 * this chain from a given start edge and closes it with a single terminal polygon.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stairs;

internal static class PathMath
{
    internal sealed class BulgeVertex {
        /// <summary>
        /// Bulge describes the segment from this vertex to the next: zero means straight, the sign
        /// gives the turn direction, and 4·atan(Bulge) is the swept angle.
        /// </summary>
        internal double PosX,PosY, Bulge;
        internal BulgeVertex(double x,double y,double bulge=0){PosX=x;PosY=y;Bulge=bulge;}
    }
internal static double Distance(BulgeVertex a,BulgeVertex b)
{double dx=a.PosX-b.PosX,dy=a.PosY-b.PosY;return Math.Sqrt(dx*dx+dy*dy);}
static double NormalizeAngle(double a){while(a<0)a+=2*Math.PI;while(a>=2*Math.PI)a-=2*Math.PI;return a;}
/// <summary>
/// Arc length is radius times sweep, with radius = chord(1+b²)/(4|b|); chord 2 and bulge 1 give
/// radius 1, sweep π and length π.
/// </summary>
static double SegmentLength(BulgeVertex a,BulgeVertex b){double d=Distance(a,b);return Math.Abs(a.Bulge)<1e-10?d:d*(1+a.Bulge*a.Bulge)/(4*Math.Abs(a.Bulge))*Math.Abs(4*Math.Atan(a.Bulge));}
/// <summary>
/// Copies vertices s through f cyclically, inclusive; the last copy gets bulge 0 because it ends
/// the run.
/// </summary>
static List<BulgeVertex> CollectRun(BulgeVertex[]x,int s,int f){var r=new List<BulgeVertex>();for(int i=s;;i=(i+1)%x.Length){r.Add(new BulgeVertex(x[i].PosX,x[i].PosY,i==f?0:x[i].Bulge));if(i==f)return r;if(r.Count>x.Length)throw new ArgumentException("A face must be a simple cycle of the doorway polygon.");}}
 /// <summary>
 /// Reversing travel flips each arc, so each vertex takes the negated bulge of its original
 /// predecessor, and the new last vertex gets 0.
 /// </summary>
 internal static List<BulgeVertex>ReverseArc(List<BulgeVertex>x){var r=new List<BulgeVertex>();for(int i=x.Count-1;i>=0;i--)r.Add(new BulgeVertex(x[i].PosX,x[i].PosY,i==0?0:-x[i-1].Bulge));return r;}
/// <summary>
/// Straight segments clamp the projection t to [0,1]. For arcs, a point counts only if its angle
/// from the start lies inside the sweep; the distance is then |distance to centre − radius| and t
/// is the swept fraction. Otherwise the nearer endpoint is used, with t set to 0 or 1.
/// </summary>
static double DistanceToSegment(BulgeVertex a,BulgeVertex b,BulgeVertex p,out double t){double l=Distance(a,b);if(l<1e-9){t=0;return Distance(a,p);}if(Math.Abs(a.Bulge)<1e-10){t=Math.Max(0,Math.Min(1,((p.PosX-a.PosX)*(b.PosX-a.PosX)+(p.PosY-a.PosY)*(b.PosY-a.PosY))/(l*l)));return Distance(new BulgeVertex(a.PosX+(b.PosX-a.PosX)*t,a.PosY+(b.PosY-a.PosY)*t),p);}double cx=(a.PosX+b.PosX)/2-(b.PosY-a.PosY)*(1-a.Bulge*a.Bulge)/(4*a.Bulge),cy=(a.PosY+b.PosY)/2+(b.PosX-a.PosX)*(1-a.Bulge*a.Bulge)/(4*a.Bulge),a1=Math.Atan2(a.PosY-cy,a.PosX-cx),full=4*Math.Atan(a.Bulge),a2=Math.Atan2(p.PosY-cy,p.PosX-cx),delta=full>0?NormalizeAngle(a2-a1):NormalizeAngle(a1-a2);if(delta<=Math.Abs(full)+1e-10){t=Math.Min(1,delta/Math.Abs(full));double r=l*(1+a.Bulge*a.Bulge)/(4*Math.Abs(a.Bulge));return Math.Abs(Math.Sqrt((p.PosX-cx)*(p.PosX-cx)+(p.PosY-cy)*(p.PosY-cy))-r);}t=Distance(a,p)<=Distance(b,p)?0:1;return Distance(t==0?a:b,p);}
/// <summary>
/// Returns the station of the closest projection along the path, or -1 when even that exceeds tol;
/// on ties the earlier segment is kept.
/// </summary>
static double StationOnPath(List<BulgeVertex>x,BulgeVertex p,double tol)
{double s=0,b=double.PositiveInfinity,at=-1;for(int i=0;i+1<x.Count;i++){double t,d=DistanceToSegment(x[i],x[i+1],p,out t),n=SegmentLength(x[i],x[i+1]);if(d<b){b=d;at=s+t*n;}s+=n;}return b<=tol?at:-1;}
internal static double AverageLength(List<BulgeVertex>a,List<BulgeVertex>b)=>(PathLength(a)+PathLength(b))/2;
static double PathLength(List<BulgeVertex>p){double t=0;for(int i=0;i+1<p.Count;i++)t+=SegmentLength(p[i],p[i+1]);return t;}
/// <summary>
/// A rear edge must be straight and must be neither the front edge nor adjacent to it. SplitSides
/// returns two paths that both run from the front edge to the rear edge, with the second reversed,
/// and d swaps their order.
/// </summary>
static bool IsRearEdge(BulgeVertex[]p,int i,int j)=>i!=j&&(i+1)%p.Length!=j&&(j+1)%p.Length!=i&&Math.Abs(p[j].Bulge)<1e-10;static List<BulgeVertex>[] SplitSides(BulgeVertex[]p,int a,int b,bool d){var o=CollectRun(p,(a+1)%p.Length,b);var i=ReverseArc(CollectRun(p,(b+1)%p.Length,a));return d?new[]{o,i}:new[]{i,o};}
internal sealed class PathLink {
 internal int Index,Front,Rear;internal bool InnerA;internal double Going;
 }
sealed class PathCandidate {
 internal int Next,Front,Rear;internal bool InnerA;internal double Going,Gap;
 }
internal sealed class PolylineInput{internal BulgeVertex[]Vertices;internal double Elevation;
 internal PolylineInput(Autodesk.AutoCAD.DatabaseServices.Polyline p){Vertices=Enumerable.Range(0,p.NumberOfVertices).Select(i=>{var q=p.GetPoint2dAt(i);return new BulgeVertex(q.X,q.Y,p.GetBulgeAt(i));}).ToArray();Elevation=p.Elevation;}}
 internal static PathLink[] TraceLoop(PolylineInput[]polys,int start,int startFront,bool innerA,double tol=.1)
 {if(polys==null||polys.Length<2||polys.Length>500)throw new ArgumentException("PackedGeometry requires two to five hundred parsed polylines.");if(start<0||start>=polys.Length||startFront<0||startFront>=polys[start].Vertices.Length||Math.Abs(polys[start].Vertices[startFront].Bulge)>1e-10)throw new ArgumentException("PackedGeometry requires one straight start edge.");
 // Each pass removes the current polygon, so candidates come only from unvisited ones; N polygons
 // yield N−1 links plus one terminal.
 var left=new HashSet<int>(Enumerable.Range(0,polys.Length));var o=new List<PathLink>();int cur=start;while(left.Count>1){left.Remove(cur);var a=polys[cur].Vertices;var c=new List<PathCandidate>();
 foreach(int n in left){var b=polys[n].Vertices;for(int i=0;i<b.Length;i++)if(Math.Abs(b[i].Bulge)<=1e-10){PathCandidate best=null;
 for(int ea=0;ea<a.Length;ea++)if(IsRearEdge(a,startFront,ea)){var seg=SplitSides(a,startFront,ea,innerA);var os=new[]{b[i],b[(i+1)%b.Length]};
 // Both orientations are tried, and each end must lie on its own side path more than tol past the
 // start. A smaller gap replaces the current best only by more than tol.
 foreach(bool flip in new[]{false,true}){var p=flip?os[1]:os[0];var q=flip?os[0]:os[1];double g0=StationOnPath(seg[0],p,tol),g1=StationOnPath(seg[1],q,tol);if(g0<=tol||g1<=tol)continue;double gap=(Distance(seg[0].Last(),p)+Distance(seg[1].Last(),q))/2;if(best==null||gap<best.Gap-tol)best=new PathCandidate{Next=n,Front=i,Rear=ea,InnerA=flip,Going=(g0+g1)/2,Gap=gap};}}
 if(best!=null)c.Add(best);}}
 if(c.Count==0)throw new ArgumentException("PackedGeometry could not classify riser #"+(o.Count+1)+". Repair its non-finite or degenerate edge within 0.1 mm.");
 // The smallest going wins, but a rival within tol of it that names a different polygon or edge
 // makes the choice ambiguous.
 c=c.OrderBy(p=>p.Going).ThenBy(p=>p.Gap).ToList();bool amb=c.Skip(1).Any(p=>Math.Abs(p.Going-c[0].Going)<=tol&&(p.Next!=c[0].Next||p.Front!=c[0].Front));
 // The chosen edge becomes the next front edge, and its orientation becomes the next side order.
 if(amb)throw new ArgumentException("PackedGeometry is ambiguous at riser #"+(o.Count+1)+". Repair its alternate-landing cost edge within 0.1 mm.");var pick=c[0];o.Add(new PathLink{Index=cur,Front=startFront,Rear=pick.Rear,InnerA=innerA,Going=pick.Going});cur=pick.Next;startFront=pick.Front;innerA=pick.InnerA;}
 // The rear edge must be at least 0.4 times the front edge; a front of 1000 accepts rears of 400
 // or more, and exactly one must qualify.
 var terminal=polys[cur].Vertices;var finish=new List<PathLink>();for(int i=0;i<terminal.Length;i++)if(IsRearEdge(terminal,startFront,i)){var seg=SplitSides(terminal,startFront,i,innerA);if(Distance(terminal[startFront],terminal[(startFront+1)%terminal.Length])*.4<=Distance(terminal[i],terminal[(i+1)%terminal.Length]))finish.Add(new PathLink{Index=cur,Front=startFront,Rear=i,InnerA=innerA,Going=AverageLength(seg[0],seg[1])});}
 if(finish.Count!=1)throw new ArgumentException("PackedGeometry terminal state is ambiguous or degenerate. Repair it within 0.1 mm.");
 o.Add(finish[0]);return o.ToArray();
 }
 /// <summary>
 /// The offset is thickness plus nosing only when allDown, otherwise 0; negative, NaN or infinite
 /// inputs throw.
 /// </summary>
 internal static bool IsLongSpan(double totalRise,double limit=400)=>totalRise>limit;internal static double ComputeOffset(bool allDown,double startThickness,double nosing){if(startThickness<0||nosing<0||double.IsNaN(startThickness)||double.IsNaN(nosing)||double.IsInfinity(startThickness)||double.IsInfinity(nosing))throw new ArgumentException("Stair add-riser depths must be finite non-negative values relative to the selected floor line.");return allDown?startThickness+nosing:0;}
}
