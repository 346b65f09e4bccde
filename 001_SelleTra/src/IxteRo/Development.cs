using System;
using Autodesk.AutoCAD.Geometry;
using UiText;

namespace IxteRo;

/// <summary>
/// Develops a route along its X direction, giving each station a point on the route.
/// </summary>
public sealed class Development : IDisposable
{
    public Route Route;
    public Matrix3d Frame;
    public double Direction, Run;
    public Development(Route route, Matrix3d frame) : this(route, frame, false) { }
    public bool LevelExtensions = true;
    public Development(Route route, Matrix3d frame, bool allowVertical)
    {
        Route = route; Frame = frame;
        // The route may run toward positive or negative X; Direction makes stations grow from the
        // start either way.
        Direction = route.End.X >= route.Start.X ? 1 : -1;
        Run = Direction * (route.End.X - route.Start.X);
        if (Run < 0.001) throw new ArgumentException(StringTable.GetString708());
        double start = -1;
        // Samples 4097 evenly spaced points to check the route stays at the start's Z and moves
        // steadily along X.
        for (int i = 0; i <= 4096; i++)
        {
            var p = route.At(route.Length * i / 4096);
            if (Math.Abs(p.Z - route.Start.Z) > 0.001) throw new ArgumentException(StringTable.GetString709());
            double s = Station(p);
            // Stations must rise strictly; when vertical stretches are allowed
            // they may pause, but must never turn back.
            if (i > 0 && (allowVertical ? s < start - 1e-10 : s <= start + 1e-10)) throw new ArgumentException(StringTable.GetString710());
            start = s;
        }
    }
    public double Station(Point3d local) => Direction * (local.X - Route.Start.X);
    public Point3d At(double station)
    {
        if (station < 0 || station > Run)
        {
            // Beyond the route's ends, continue straight from the nearest end,
            // either level or at that end's slope.
            bool before = station < 0;
            var cp = before ? Route.Start : Route.End;
            var tangent = Route.Tangent(before ? 0 : Route.Length);
            double ds = station - (before ? 0 : Run);
            if (Math.Abs(tangent.X) < 1e-8) throw new ArgumentException(StringTable.GetString711());
            // Level extensions keep Y fixed; otherwise Y follows the end slope, e.g. a tangent of
            // (2, 1) rises 0.5 per unit of station.
            return cp + new Vector3d(Direction * ds, LevelExtensions ? 0 : Direction * ds * tangent.Y / tangent.X, 0);
        }
        // Bisect along the route for the point at the given station.
        double lo = 0, hi = Route.Length;
        // Sixty halvings shrink the bracket far below drawing precision; this relies on stations
        // never decreasing along the route.
        for (int i = 0; i < 60; i++) { double mid = (lo + hi) / 2; if (Station(Route.At(mid)) < station) lo = mid; else hi = mid; }
        return Route.At((lo + hi) / 2);
    }
    public Matrix3d Place(double station) => Matrix3d.AlignCoordinateSystem(default(Point3d), Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, At(station).TransformBy(Frame),
        new Vector3d(Direction, 0, 0).TransformBy(Frame), Vector3d.YAxis.TransformBy(Frame), new Vector3d(0, 0, Direction).TransformBy(Frame));
    public Matrix3d OnPlan(Route plan, double station, double baseZ)
    {
        var p = plan.At(station); var t = plan.Tangent(station); t = new Vector3d(t.X, t.Y, 0).GetNormal();
        // Height comes from the side view's rise above the route start, laid onto the plan route
        // at the same station.
        double s = At(station).Y - Route.Start.Y;
        return Matrix3d.AlignCoordinateSystem(default(Point3d), Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
            new Point3d(p.X, p.Y, baseZ + s), t, Vector3d.ZAxis, t.CrossProduct(Vector3d.ZAxis));
    }
    public void Dispose() => Route.Dispose();
}
