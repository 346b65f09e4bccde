/*
 * Places cross-section entities along a rail at sampled stations, then builds ruled or path-based
 * solids from them that can be subtracted from a host. Emit checks the licence and opens a plan
 * smoothing scope for the whole build. It then hands the work to the field-reset rail builder and
 * records review stations. BuildRail disposes its partial results on failure, and Subtract
 * disposes the sections it is given in every case.
 */
using App.FieldReset;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NorvaRo;
using Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UiText;
using static SelleTra.Workflow;

namespace SelleTra
{
  /// <summary>Samples a rail along its profile, builds its cross-sections and solids, and writes them out.</summary>
  public static partial class RailOutput
  {
    /// <summary>
    /// Keeps the entity and layer lists the same length, index for index.
    /// </summary>
    private static void AddPart(List<Entity> parts,List<string> layers,Entity part,string layer)
    {
      parts.Add(part);layers.Add(layer);
    }
    internal static List<Entity> BuildRail(Model m,XElement set,List<RailVertex> pts,string layer,double sweep=0,double width=0,double depth=0,bool circle=false,double start=double.NegativeInfinity,double end=double.PositiveInfinity)
    {
      var parts=new List<Entity>();
      double rad=ReadDouble(set,StringTable.GetString876(),0);
      if(layer==StringTable.GetString1057())rad+=ReadDouble(set,StringTable.yd(),0);
      try {
        using(var prof=Profile(pts)){var raw=RailSampling.Stations(m,prof);
          // The exact range ends replace any sampled station within 1e-4 of them, so sections land
          // on start and end without near-duplicates.
          if(!double.IsInfinity(start)){raw.RemoveWhere(z=>Math.Abs(z-start)<1e-4);raw.Add(start);}
          if(!double.IsInfinity(end)){raw.RemoveWhere(z=>Math.Abs(z-end)<1e-4);raw.Add(end);}
          foreach(double s in raw.Where(z=>z>=start && z<=end)){
            // Slopes are one-sided differences 0.01 either side. The section tilts to the mean of
            // the two angles, and stretch, 1/cos of half their difference, keeps its thickness
            // across a kink. Slopes 0 and 1 give a 22.5° tilt and a stretch of about 1.082.
            double i=prof.At(s-prof.Route.Start.X).Y,d=0.01,left=(i-prof.At(s-d-prof.Route.Start.X).Y)/d,right=(prof.At(s+d-prof.Route.Start.X).Y-i)/d,tangent=(Math.Atan(left)+Math.Atan(right))/2,stretch=1/Math.Cos((Math.Atan(right)-Math.Atan(left))/2);
            Point3d origin=OnPlan(m,s,i,rad,out Vector3d tv,out Vector3d radial);
            if(ReadBool(set,StringTable.xf(),false)){
              // At the range ends the plan tangent is read 1e-4 inside the range.
              double at=s<=start+1e-6?s+1e-4:s>=end-1e-6?s-1e-4:s;
              Vector3d planTangent=m.Plan.Tangent(at);
              tv=new Vector3d(planTangent.X,planTangent.Y,0).GetNormal();
              // Radial lies perpendicular to the plan tangent in the horizontal plane and is
              // flipped for clockwise plans.
              radial=tv.CrossProduct(Vector3d.ZAxis)*(m.Clockwise?-1:1);
              Point3d onPlan=m.Plan.At(s);
              origin=new Point3d(onPlan.X+radial.X*rad,onPlan.Y+radial.Y*rad,m.BaseZ+i);}
            // Up is the Z axis tilted back by the profile angle, so sections stand square to the
            // gradient.
            Vector3d up=Vector3d.ZAxis*Math.Cos(tangent)-tv*Math.Sin(tangent);
            origin=origin+up*sweep*stretch;
            if(width>0)origin=origin+radial*ReadDouble(set,StringTable.QU(),0)+up*ReadDouble(set,StringTable.GetString899(),0);
            parts.Add(width>0?Section(origin,radial,up,width,depth,circle,stretch):RailProfiles.Section(set,layer,origin,radial,up,stretch));}}
        return parts;}
      catch{foreach(var dsp in parts) dsp.Dispose();throw;}
    }
    public static Entity Section(Point3d origin,Vector3d radial,Vector3d up,double width,double depth,bool circle,double scale)
    {
      // A stretched circle becomes an ellipse whose axis along up is scaled, while the other
      // radius stays width/2 through the ratio 1/scale.
      if(circle && scale>1.000001)return new Ellipse(origin,radial.CrossProduct(up),up*(width/2*scale),1/scale,0,Math.PI*2);
      return Workflow.Section(origin,radial,up,width,depth*scale,circle,0);
    }

    /// <summary>Builds a solid from the sections: mode 2 rules them, other modes pass the section centres to <see cref="RailSolidBuilder.Build"/>.</summary>
    private static Solid3d Solid(List<Entity> pts,int mode=2)
    {
      if(mode==2)return RailSolidBuilder.Ruled(pts);
      var path=pts.Select(Centre).ToList();return RailSolidBuilder.Build(pts,path,mode);
    }
    private static Point3d Centre(Entity part)
    {
      // Curves take their bounds from SplineConverter, and the centre is the midpoint of the
      // bounding box.
      Extents3d ext=part is Curve curve?SplineConverter.GetBounds(curve):part.GeometricExtents;
      return ext.MinPoint+(ext.MaxPoint-ext.MinPoint)/2;
    }
    private static void Subtract(Solid3d host,List<Entity> pts,int mode=2)
    {
      // The temporary solid is disposed by the using block, and the section entities in the
      // finally block.
      try{using(var q=Solid(pts,mode)){host.BooleanOperation(BooleanOperationType.BoolSubtract,q);}}
      finally{foreach(var p in pts)p.Dispose();}
    }
    public static void Emit(Database db,Model m,XElement set,List<Entity> items,List<string> layers,string onlyKey=null)
    {
      LicenseManager.RequireLicense();
      using(var scope=new SmoothingScope(m.Plan))
      {
        if(scope.Count>0)Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(StringTable.yE(),scope.Count);
        App.FieldReset.RailBuilder.BuildRail(db,m,set,items,layers,onlyKey);
        // Review entries are recorded only for full builds, at most eight of them, with keys
        // formatted in the invariant culture.
        if(onlyKey==null && set.Element(StringTable.GetString878())!=null)
          foreach(double s in scope.ReviewStations.Take(8))CornerReview.AddComponentEntry(set,new StationPoint{Station=s,Key=StringTable.ye()+s.ToString(StringTable.GetCachedString707(),System.Globalization.CultureInfo.InvariantCulture)},StringTable.yF(),StringTable.yf(),false);
        if(scope.ReviewStations.Count>0)Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(StringTable.yG(),scope.ReviewStations.Count);
      }
    }
  }
}
