/*
 * Builds plan-view AutoCAD polylines for a winder whose outer edge is the square formed by the
 * lines x = k and y = k and whose inner edge is a circle. These are a cleat outline, one flight
 * part's outline, a reference line and one outer point. Each shape is worked out in a local frame
 * whose x axis points along s.Start degrees and whose y axis flips when s.CW is set, then mapped
 * to world coordinates.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using UiText;

namespace SelleTra;

public static class SquareWinder
{
    public static Polyline OutsideCleat(TelsaNia.Settings s, Point3d centre, Point3d faceEnd, CleatConfig cleat, double z)
    {
        double a = s.Start * Math.PI / 180, side = s.CW ? -1 : 1;
        Vector3d x = new(Math.Cos(a), Math.Sin(a), 0), y = new(-side * Math.Sin(a), side * Math.Cos(a), 0);
        Vector3d v = faceEnd - new Point3d(centre.X, centre.Y, faceEnd.Z);
        // For example, fx 100, fy 60, Edge 10 and Width 20 give start 90 and end 70.
        double fx = v.DotProduct(x), fy = v.DotProduct(y), max = Math.Max(fx, fy), start = max - cleat.Edge;
        double end = start - cleat.Width; if (end <= 0) throw new ArgumentException(StringTable.CleatAreaUnavailable());
        // Continuing the example with steel 5, Offset 0 and Length 10 gives inner 65 and outer 75,
        // a rectangle from (70,65) to (90,75). Values on the y leg are reflected about start so
        // both legs share one formula.
        bool xSide = fx >= fy; double inner = (xSide ? fy : 2 * start - fx) + s.RiserSteelThickness + cleat.Offset;
        double outer = inner + cleat.Length; if (xSide && inner >= start) xSide = false;
        var p = new List<Point2d>();
        if (xSide) { p.Add(new(end, inner)); p.Add(new(start, inner)); }
        else { double x2 = 2 * start - inner; p.Add(new(x2, end)); p.Add(new(x2, start)); }
        // When the cleat runs past start, it turns the corner into an L along the other leg.
        if (xSide && outer > start) { p.Add(new(start, start)); double x3 = 2 * start - outer; p.Add(new(x3, start)); p.Add(new(x3, end)); if (x3 < end) p.Add(new(end, end)); }
        else if (xSide) { p.Add(new(start, outer)); p.Add(new(end, outer)); }
        else { double cornerX = 2 * start - outer; p.Add(new(cornerX, start)); p.Add(new(cornerX, end)); }
        if (xSide && outer > start && 2 * start - outer > end) throw new ArgumentException(StringTable.CleatOverlapsRiserSteel());
        var result = new Polyline(p.Count); for (int i = 0; i < p.Count; i++) { var vertex = new Point3d(centre.X, centre.Y, z) + x * p[i].X + y * p[i].Y; result.AddVertexAt(i, new(vertex.X, vertex.Y), 0, 0, 0); } result.Closed = true; result.Elevation = z; return result;
    }
    /// <summary>
    /// Finds where a ray at angle a, shifted sideways by sign along its normal, first meets x = k
    /// or y = k, and throws when there is no positive hit. For a 0, sign 0 and k 50, the result is
    /// (50, 0).
    /// </summary>
    static Point2d P(double a, double sign, double k) { var c = Math.Cos(a); var s = Math.Sin(a); var near = -s; var far = c; double d = double.PositiveInfinity; if (c > 1e-9) d = Math.Min(d, (k - near * sign) / c); if (s > 1e-9) d = Math.Min(d, (k - far * sign) / s); if (double.IsInfinity(d) || d <= 0) throw new ArgumentException(StringTable.TileAreaUnavailable()); return new(c * d + near * sign, s * d + far * sign); }
    static Point2d P(TelsaNia.Settings s, FlightPart p, Point2d local) { double a = s.Start * Math.PI / 180, side = s.CW ? -1 : 1; return new(p.X + local.X * Math.Cos(a) - side * local.Y * Math.Sin(a), p.Y + local.X * Math.Sin(a) + side * local.Y * Math.Cos(a)); }
    public static Point3d OuterPoint(TelsaNia.Settings s, FlightPart part, double radius, double ahead, double z)
    { double a = (s.CW ? -1 : 1) * (part.Angle - s.Start * Math.PI / 180); var local = P(a, ahead, radius); var p = P(s, part, local); return new(p.X, p.Y, z); }
    /// <summary>
    /// fx and fy put v1 and v4 on the inner circle, on the same lines offset by front and back that
    /// yield f and e.
    /// </summary>
    public static Polyline Outline(TelsaNia.Settings s, FlightPart part, double inner, double outer, double front, double back, double z)
    { double sign = s.CW ? -1 : 1; double a = sign * (part.Angle - s.Start * Math.PI / 180); double b = a + part.Sweep; double fx = a - Math.Asin(front / inner), fy = b - Math.Asin(back / inner); var v1 = new Point2d(inner * Math.Cos(fx), inner * Math.Sin(fx)); var f = P(a, -front, outer); var e = P(b, -back, outer); var v4 = new Point2d(inner * Math.Cos(fy), inner * Math.Sin(fy)); List<Point2d> v = new() { v1, f };
        // The square corner is added only when f lies on x = outer and e lies on y = outer.
        bool cornerCut = Math.Abs(f.X - outer) < 1e-5 && Math.Abs(e.Y - outer) < 1e-5; if (cornerCut && f.GetDistanceTo(e) > 1e-5 && f.Y < outer - 1e-6 && e.X < outer - 1e-6) v.Add(new(outer, outer)); v.Add(e); v.Add(v4);
        // The last bulge, the tangent of a quarter of the swept angle, closes the shape with an
        // arc along the inner circle.
        var pl = new Polyline(v.Count); for (int i = 0; i < v.Count; i++) pl.AddVertexAt(i, P(s, part, v[i]), i == v.Count - 1 ? -Math.Tan(sign * (fy - fx) / 4) : 0, 0, 0); pl.Closed = true; pl.Elevation = z; return pl; }
    /// <summary>
    /// The line is a circle inside s.Inner and a square outside s.Outer, with a linear blend
    /// between them. Inner 100, Outer 200 and radius 150 at 45 degrees give r of about 191.4.
    /// </summary>
    public static Polyline Reference(TelsaNia.Settings s, FlightPart part, double radius, double z)
    { double a = (s.CW ? -1 : 1) * (part.Angle - s.Start * Math.PI / 180); double t = (radius - s.Inner) / (s.Outer - s.Inner); var p = new Polyline(); const int n = 24; for (int i = 0; i <= n; i++) { double aa = a + part.Sweep * i / n; double full = s.Outer / Math.Max(Math.Cos(aa), Math.Sin(aa)); double r = radius <= s.Inner ? radius : radius >= s.Outer ? radius / Math.Max(Math.Cos(aa), Math.Sin(aa)) : s.Inner + (full - s.Inner) * t; var q = P(s, part, new(r * Math.Cos(aa), r * Math.Sin(aa))); p.AddVertexAt(i, q, 0, 0, 0); } p.Elevation = z; return p; }
}
