/*
 * Turns stringer runs into cleat plates: a closed 2D outline at one or both ends of a run,
 * extruded down into a solid and pierced by bolt holes. GenerateCleats walks the entity and layer
 * lists in step and looks up each run's CleatSpec. It reads the primary and secondary group
 * settings, then calls BuildCleat and ExtrudeWithHoles, which append entities and layer names to
 * the same lists. BuildCleat draws a rectangle for a straight run. When the spec has a centre, it
 * draws an arc-bounded outline from Curved or the square-winder builder instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Licensing;
using UiText;

namespace SelleTra
{
  // ==================================================================
  // Cleats: plate outlines and extruded solids, with bolt holes, at
  // the ends of each stringer run; on winders the plates follow arcs
  // about the turn's centre.
  // ==================================================================
  public static class Cleats
  {
    /// <summary>
    /// Draws an annular sector: an inner and an outer arc joined by two radial edges. The sweep is
    /// the length measured on the mid radius; for example, inner 100, width 50 and length 125 give
    /// 125/125 = 1 rad. The start is turned by asin(offset/r), where r is the inner radius for
    /// offset ≥ 0 and the outer one otherwise, so the first edge sits offset across from the ray at
    /// angle. sign sets the turning direction.
    /// </summary>
    public static Polyline Curved(Point3d centre, double inner,
      double width, double angle, double sign, double length,
      double offset, double z)
    {
      if (inner <= 0 || width <= 0 || length <= 0
        || Math.Abs(offset) >= inner)
        throw new ArgumentException("A curved cleat needs its width and length");
      double outer = inner + width,
        sweep = length / (inner + width / 2),
        mA = angle + sign * Math.Asin(offset / (offset >= 0 ? inner : outer)),
        end = mA;
      if (sweep >= Math.PI)
        throw new ArgumentException("Curved cleat length must be less than half its tangent circle");
      var rad = new double[] { inner, outer, outer, inner };
      var ang = new double[] { mA, end, end + sign * sweep, mA + sign * sweep };
      var r = new Polyline(4);
      for (int i = 0; i < 4; i++)
        r.AddVertexAt(i, new Point2d(centre.X + rad[i] * Math.Cos(ang[i]),
          centre.Y + rad[i] * Math.Sin(ang[i])),
          (i == 1 ? Math.Tan(sign * sweep / 4) : i == 3 ? Math.Tan(-sign * sweep / 4) : 0), 0, 0);
      r.Elevation = z; r.Closed = true; return r;
    }

    /// <summary>
    /// FieldDouble and FieldBool read public fields by name through reflection. A missing field yields the default,
    /// and a present one is converted as it stands.
    /// </summary>
    private static double FieldDouble(object source, string field, double fallback = 0)
    { var fi = source.GetType().GetField(field); return fi == null ? fallback : Convert.ToDouble(fi.GetValue(source)); }
    private static bool FieldBool(object source, string field, bool fallback = false)
    { var fi = source.GetType().GetField(field); return fi == null ? fallback : Convert.ToBoolean(fi.GetValue(source)); }

    /// <summary>
    /// Per-run data that GenerateCleats finds by stringer entity. Location prefixes the group ids
    /// read from settings, Travel is the plan direction the plates are pushed towards, and Square
    /// only matters together with Centre.
    /// </summary>
    internal sealed class CleatSpec
    {
      internal string Location;
      internal Vector3d Travel;
      // Null for a straight run; otherwise the cleats follow arcs about
      // it, and Square hands the secondary cleat to the outside builder.
      internal Point3d? Centre;
      internal bool Square;
    }
 
    internal static CleatSpec MakeSpec(Point3d p1, Point3d p2, string location,
      Point3d? centre = null, bool square = false)
    {
      var v = new Vector3d(p2.X - p1.X, p2.Y - p1.Y, 0);
      if (v.Length < 1e-3) throw new ArgumentException("Cleat segment is too short");
      return new CleatSpec { Travel = v.GetNormal(), Location = location,
        Centre = centre, Square = square };
    }

    internal static Polyline BuildCleat(object s, CleatSpec g, Point3d p1, Point3d p2,
      bool secondary, CleatConfig c, double z)
    {
      var dh = (p2 - p1).GetNormal();
      double cl = FieldDouble(s, StringTable.GetString123(), 6);
      // off is floored so that cl + off never falls below minus the sum of the three named fields.
      double off = Math.Max(c.Offset,
        -FieldDouble(s, StringTable.GetString142(), 0) - FieldDouble(s, StringTable.GetString117(), 0)
          - FieldDouble(s, StringTable.GetString118(), 0) - cl);
      if (c.Width <= 0 || c.Length <= 0 || c.Thickness <= 0
        || c.Edge < 0 || c.Edge + c.Width > (p2 - p1).Length + 1e-3)
        throw new ArgumentException("Cleat dimensions are before its facing");
      if (g.Centre != null)
      {
        var cen = g.Centre.Value;
        if (g.Square && secondary)
          return SquareWinder.OutsideCleat((TelsaNia.Settings)s, cen, p2, c, z);
        double dist0 = new Point3d(p1.X, p1.Y, 0).DistanceTo(
          new Point3d(cen.X, cen.Y, 0));
        double dist1 = new Point3d(p2.X, p2.Y, 0).DistanceTo(
          new Point3d(cen.X, cen.Y, 0));
        // The primary plate starts Edge beyond p1's plan radius, and the secondary one ends Edge
        // short of p2's. For example, dist1 500, Edge 20 and Width 80 give inner 400 and outer
        // 480.
        double inner = secondary ? dist1 - c.Edge - c.Width : dist0 + c.Edge;
        double ang = Math.Atan2(dh.Y, dh.X);
        // zAxis is the plan heading turned 90° left, and sign is +1 when Travel points to that
        // side. The offset passed on is p1's signed distance across the heading plus cl + off.
        var zAxis = new Vector3d(-Math.Sin(ang), Math.Cos(ang), 0);
        double sign = g.Travel.DotProduct(zAxis) >= 0 ? 1 : -1;
        return Curved(cen, inner, c.Width, ang, sign, c.Length,
          (p1 - cen).DotProduct(zAxis) * sign + cl + off, z);
      }
      // n is the run's plan normal turned towards Travel. The rectangle is Width along the run,
      // starting Edge past p1 or ending Edge before p2, and Length along n, pushed out by cl +
      // off.
      var n = Vector3d.ZAxis.CrossProduct(dh);
      if (n.DotProduct(g.Travel) < 0) n = -n;
      var o = (secondary ? p2 - dh * (c.Edge + c.Width) : p1 + dh * c.Edge)
        + n * (cl + off);
      var pl = new Polyline(4);
      var pts = new[] { o, o + dh * c.Width, o + dh * c.Width + n * c.Length, o + n * c.Length };
      for (int i = 0; i < 4; i++)
        pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
      pl.Elevation = z; pl.Closed = true; return pl;
    }

    /// <summary>
    /// Extrudes the outline down by thick, cuts one hole per spacing position, and adds a matching
    /// circle through BoltHoleTool on layer "0". The outline's clone and the solid are added last.
    /// The caller keeps ownership of the outline; the solid is disposed here only if something
    /// throws.
    /// </summary>
    internal static void ExtrudeWithHoles(Polyline cleat, double thick, List<Entity> e,
      List<string> l, CleatConfig cfg = null, double? holesZ = null)
    {
      using (var region = RailSolidBuilder.RegionOf(cleat))
      {
        var solid = new Solid3d();
        try
        {
        solid.CreateExtrudedSolid(region, -Vector3d.ZAxis * thick, new SweepOptions());
        if (cfg != null)
        foreach (double t in SpacingCalculator.ComputePositions(
          cfg.HoleCount, cfg.HoleDiameter, cfg.HoleEndDistance, cfg.Length, cfg.Width))
        {
        {
          // t moves one point from vertex 1 towards vertex sv and another from the closing point
          // back towards vertex sv + 1; the hole is their midpoint. On a W×L rectangle with sv = 2
          // and t = 0.5, both points are the middles of the L-long edges, so the hole lands at the
          // centre.
          int sv = TreadOutlines.GetRearSetback(cleat);
          double len0 = cleat.GetDistanceAtParameter(1.0),
            fn = cleat.GetDistanceAtParameter(sv),
            fo = cleat.GetDistanceAtParameter(sv + 1);
          Point3d so = cleat.GetPointAtDist(cleat.Length - t * (cleat.Length - fo)),
            si = cleat.GetPointAtDist(len0 + t * (fn - len0)),
            hole = so + (si - so) / 2;
          // The cutter starts 1 above the plate and runs thick + 2 down, so it overshoots both
          // faces and the hole goes right through.
          using (var cir = new Autodesk.AutoCAD.DatabaseServices.Circle(
            new Point3d(hole.X, hole.Y, cleat.Elevation + 1), Vector3d.ZAxis,
            cfg.HoleDiameter / 2))
          using (var rg = RailSolidBuilder.RegionOf(cir))
          using (var cut = new Solid3d())
          {
            cut.CreateExtrudedSolid(rg, -Vector3d.ZAxis * (thick + 2), new SweepOptions());
            solid.BooleanOperation(BooleanOperationType.BoolSubtract, cut);
          }
          var hl = new Autodesk.AutoCAD.DatabaseServices.Circle(
            new Point3d(hole.X, hole.Y, cleat.Elevation), Vector3d.ZAxis,
            cfg.HoleDiameter / 2);
          BoltHoleTool.AddBolt(hl, holesZ);
          e.Add(hl); l.Add("0");
        }
        }
        e.Add((Polyline)cleat.Clone()); l.Add("WELROZO_Cleats3D");
        e.Add(solid); l.Add("WELROZO_Cleats3D-600");
        }
        catch { solid.Dispose(); throw; }
      }
    }

    /// <summary>
    /// n fixes the entry count, so entities appended during the loop are never scanned. Runs on the
    /// second layer still get cleats, but they are disposed and removed at the end, walking
    /// backwards so indices stay valid.
    /// </summary>
    internal static void GenerateCleats(List<Entity> e, List<string> l, object s,
      Dictionary<Entity, CleatSpec> segs)
    {
      var c = s;
      int n = e.Count;
      // Cleats switched on with no runs to carry them are an error.
      if (!TrayModel.IsHoleDropEnabled(c) && segs.Count == 0
        && !CleatConfig.Flag(c, StringTable.GetString122(), false)
        && CleatConfig.Groups.Concat(CleatConfig.LandingGroups)
          .Any(grp => CleatConfig.Read(c, grp).Enabled))
        throw new ArgumentException("Cleat Models");
      double model = FieldDouble(c, StringTable.GetString123(), 6);
      for (int i = 0; i < n; i++)
      {
        bool metal = l[i] == StringTable.GetString58();
        if (l[i] != StringTable.GetString57() && !metal) continue;
        var pl = (Polyline3d)e[i];
        CleatSpec g;
        if (!segs.TryGetValue(pl, out g))
          throw new ArgumentException("A parametric run stringer is missing");
        // The first two vertices give the run's ends and direction; the third vertex's Z is the
        // base height.
        var a = pl.GetPointAtParameter(pl.StartParam);
        var b = pl.GetPointAtParameter(pl.StartParam + 1);
        double z = pl.GetPointAtParameter(pl.StartParam + 2).Z;
        // Only first-layer runs get a solid of their own, extruded sideways towards Travel by
        // model (default 6).
        if (!metal)
          using (var region = RailSolidBuilder.RegionOf(pl))
        {
          var model_ = new Solid3d();
          try
          {
          var yAxt = Vector3d.ZAxis.CrossProduct(
            (b - a).GetNormal());
          if (yAxt.DotProduct(g.Travel) < 0) yAxt = -yAxt;
          model_.CreateExtrudedSolid(region, yAxt * model, new SweepOptions());
          e.Add(model_); l.Add("WELROZO_Cleats3D");
          }
          catch { model_.Dispose(); throw; }
        }
        if (g.Location == null) continue;
        // Winder runs read separate "-hrp" and "h" groups. A straight run reads the same key
        // twice, so its secondary plate is the same group and appears only when Both is set.
        var pri = SelleTra.CleatConfig.Read(c, g.Location
          + (g.Centre != null ? "-hrp" : StringTable.GetCachedString420()));
        var sec = SelleTra.CleatConfig.Read(c, g.Location
          + (g.Centre != null ? "h" : StringTable.GetCachedString420()));
        bool secOn = sec.Enabled && (g.Centre != null || sec.Both);
        if (pri.Enabled && secOn)
        {
          double w0 = pri.Edge + pri.Width + sec.Edge + sec.Width;
          var dh0 = b - a;
          if (w0 > dh0.Length + 1e-3)
            throw new ArgumentException("The two cleat outlines overlap");
        }
        // Each plate sits Drop below the run, while its holes go to the run height plus two named
        // fields.
        if (pri.Enabled)
          using (var cleat = BuildCleat(c, g, a, b, false, pri, z - pri.Drop))
            ExtrudeWithHoles(cleat, pri.Thickness, e, l, pri, z + FieldDouble(c, StringTable.GetString141(), 6)
              + FieldDouble(c, StringTable.GetString74()));
        if (secOn)
          using (var cleat = BuildCleat(c, g, a, b, true, sec, z - sec.Drop))
            ExtrudeWithHoles(cleat, sec.Thickness, e, l, sec, z + FieldDouble(c, StringTable.GetString141(), 6)
              + FieldDouble(c, StringTable.GetString74()));
      }
      for (int i = n - 1; i >= 0; i--) if (l[i] == StringTable.GetString58())
      {
        e[i].Dispose(); e.RemoveAt(i); l.RemoveAt(i);
      }
    }
  }
}
