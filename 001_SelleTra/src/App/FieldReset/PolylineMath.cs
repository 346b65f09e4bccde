/*
 * Geometry helpers for signed 2D turn angles, a fillet point and bisector from two 3D lines, the
 * clearance between two closed polygons or two circles, and splitting a start–end range at
 * stations. The methods are static and hold no state, and arrays are read by position as x, y and
 * z. ComputeFillet uses NormalizeSum for its bisector. PolygonClearance combines ray-cast
 * containment, edge-crossing tests and point-to-segment distances.
 */
using System.Linq;

namespace App.FieldReset;

static class PolylineMath {
    internal const double AngularTolerance = 0.017453292519943295;

    /// <summary>
    /// Signed angle in radians from the first vector to the second, taken as Atan2 of cross and dot
    /// and positive counterclockwise; (1,0) to (0,1) gives π/2. Either vector shorter than 1e-12
    /// gives 0.
    /// </summary>
    internal static double AngleBetween(double x1, double y1, double x2, double y2){
        double lenFirst=System.Math.Sqrt(x1*x1+y1*y1),lenSecond=System.Math.Sqrt(x2*x2+y2*y2);
        if(lenFirst<1e-12||lenSecond<1e-12)return 0;
        return System.Math.Atan2(x1*y2-y1*x2,x1*x2+y1*y2);
    }

    /// <summary>
    /// A degenerate vector gives angle 0, so it never counts as a turn.
    /// </summary>
    internal static bool IsTurnSignificant(double x1, double y1, double x2, double y2) => System.Math.Abs(AngleBetween(x1,y1,x2,y2))>AngularTolerance;

    /// <summary>
    /// Throws when the vectors nearly cancel and the sum is shorter than 1e-8; (1,0,0) plus (0,1,0)
    /// gives (0.7071,0.7071,0).
    /// </summary>
    internal static double[] NormalizeSum(double[] first, double[] second) {
        double sx=first[0]+second[0],sy=first[1]+second[1],sz=first[2]+second[2],length=System.Math.Sqrt(sx*sx+sy*sy+sz*sz);
        if(length<1e-8)throw new System.ArgumentException(UiText.StringTable.xw());
        return new[]{sx/length,sy/length,sz/length};
    }

    private static double Dot(double[] first, double[] second) => first[0]*second[0]+first[1]*second[1]+first[2]*second[2];

    /// <summary>
    /// Solves for the closest points of two point-plus-direction lines, with 1-cos² as the
    /// denominator, which treats the directions as unit vectors. Parallel lines throw, and so do
    /// closest points more than 0.15 apart. The result is the midpoint of the closest points
    /// followed by the unit bisector of the two directions.
    /// </summary>
    internal static double[] ComputeFillet(double[] pointA, double[] dirA, double[] pointB, double[] dirB) {
        double[] offset={pointA[0]-pointB[0],pointA[1]-pointB[1],pointA[2]-pointB[2]};
        double cos=Dot(dirA,dirB),denom=1-cos*cos;
        if(denom<1e-10)throw new System.ArgumentException(UiText.StringTable.xX());
        double projA=Dot(dirA,offset),projB=Dot(dirB,offset),tA=(cos*projB-projA)/denom,tB=(projB-cos*projA)/denom;
        double[] closestA={pointA[0]+dirA[0]*tA,pointA[1]+dirA[1]*tA,pointA[2]+dirA[2]*tA},closestB={pointB[0]+dirB[0]*tB,pointB[1]+dirB[1]*tB,pointB[2]+dirB[2]*tB};
        if(System.Math.Sqrt(System.Linq.Enumerable.Sum(System.Linq.Enumerable.Zip(closestA,closestB,(p,q)=>(p-q)*(p-q))))>0.15)throw new System.ArgumentException(UiText.StringTable.xx());
        double[] bisector=NormalizeSum(dirA,dirB);
        return new[]{(closestA[0]+closestB[0])/2,(closestA[1]+closestB[1])/2,(closestA[2]+closestB[2])/2,bisector[0],bisector[1],bisector[2]};
    }

    private static double Cross(double ax, double ay, double bx, double by) => ax*by-ay*bx;

    /// <summary>
    /// Even-odd ray cast: j trails i, so the last edge wraps from the final vertex back to the
    /// first.
    /// </summary>
    private static bool ContainsPoint(double[] point, System.Collections.Generic.IList<double[]> polygon) {
        bool inside=false;int i=0,j=polygon.Count-1;
        while(i<polygon.Count){
            double[] current=polygon[i],previous=polygon[j];
            if(((current[1]>point[1])!=(previous[1]>point[1]))&&point[0]<(previous[0]-current[0])*(point[1]-current[1])/(previous[1]-current[1])+current[0])inside=!inside;
            j=i++;
        }
        return inside;
    }

    private static double PointSegmentDistance(double[] point, double[] segStart, double[] segEnd) {
        // t is clamped to [0,1], and a zero-length segment measures from its start.
        double dx=segEnd[0]-segStart[0],dy=segEnd[1]-segStart[1],lenSq=dx*dx+dy*dy,
            t=lenSq<1e-18?0:System.Math.Max(0,System.Math.Min(1,((point[0]-segStart[0])*dx+(point[1]-segStart[1])*dy)/lenSq));
        double ex=point[0]-segStart[0]-dx*t,ey=point[1]-segStart[1]-dy*t;
        return System.Math.Sqrt(ex*ex+ey*ey);
    }

    /// <summary>
    /// Returns -1 when one first vertex lies inside the other polygon or any non-parallel edges
    /// cross; otherwise it returns the smallest vertex-to-edge distance.
    /// </summary>
    internal static double PolygonClearance(System.Collections.Generic.IList<double[]> first, System.Collections.Generic.IList<double[]> second) {
        if(first.Count<3||second.Count<3)throw new System.ArgumentException(UiText.StringTable.xY());
        if(ContainsPoint(first[0],second)||ContainsPoint(second[0],first))return -1;
        double best=double.MaxValue;
        for(int i=0;i<first.Count;i++){
            for(int j=0;j<second.Count;j++){
                double[] a0=first[i],a1=first[(i+1)%first.Count],b0=second[j],b1=second[(j+1)%second.Count];
                double adx=a1[0]-a0[0],ady=a1[1]-a0[1],bdx=b1[0]-b0[0],bdy=b1[1]-b0[1],denom=Cross(adx,ady,bdx,bdy);
                if(System.Math.Abs(denom)>1e-12){
                    double s=Cross(b0[0]-a0[0],b0[1]-a0[1],bdx,bdy)/denom,t=Cross(b0[0]-a0[0],b0[1]-a0[1],adx,ady)/denom;
                    if(s>=0&&s<=1&&t>=0&&t<=1)return -1;
                }
                best=System.Math.Min(best,System.Math.Min(System.Math.Min(PointSegmentDistance(a0,b0,b1),PointSegmentDistance(a1,b0,b1)),System.Math.Min(PointSegmentDistance(b0,a0,a1),PointSegmentDistance(b1,a0,a1))));
            }
        }
        return best;
    }

    /// <summary>
    /// The sizes act as diameters. Centers 10 apart with sizes 4 and 6 give 5, and a negative
    /// result means overlap.
    /// </summary>
    internal static double CircleGap(double x1, double y1, double size1, double x2, double y2, double size2) => System.Math.Sqrt((x1-x2)*(x1-x2)+(y1-y2)*(y1-y2))-(size1+size2)/2;

    internal static System.Collections.Generic.List<double[]> SplitSegments(double start, double end, System.Collections.Generic.IEnumerable<double> stations) {
        double current=start;
        var segments=new System.Collections.Generic.List<double[]>();
        // Stations within 0.001 of an end are dropped; start 0, end 10, stations 5,5,10 give
        // [0,5],[5,10].
        foreach(double station in stations.Where(s=>s>start+0.001&&s<end-0.001).Distinct().OrderBy(s=>s)){
            segments.Add(new[]{current,station});current=station;
        }
        segments.Add(new[]{current,end});
        return segments;
    }
}
