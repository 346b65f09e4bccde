/*
 * Exercises SmoothingScope on a two-part route whose parts end 0.2 apart at station 100 with a
 * small kink. For straight lines and for reversed two-vertex polylines, it checks that one blend
 * is made and that position and tangent become continuous at the join. It also checks that route
 * start, end, length and part curves stay unchanged, and that nested scopes and disposal,
 * including disposal during an exception, install and restore smoothing correctly. A 5 degree
 * kink, over the one degree limit, must give no blend.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using IxteRo;
using Licensing;

namespace SelleTra
{
    public class RailSmoothingChecks
    {
        /// <summary>
        /// Static count of checks run, reset at each command.
        /// </summary>
        private static int checks;

        private static void Check(bool condition, string message)
        {
            checks++;
            if (!condition) { throw new ArgumentException(message); }
        }

        /// <summary>
        /// Both parts are 100 long: the first ends at the origin, and the second starts at (0, 0.2)
        /// heading angle degrees off the x axis, so the join has a 0.2 gap and an angle-degree
        /// kink.
        /// </summary>
        private static Route BuildRoute(
            double angle,
            bool nonLinear)
        {
            double angleRadians = angle * Math.PI / 180;
            var route = new Route();
            Point3d start = new Point3d(-100, 0, 0);
            Point3d joint = Point3d.Origin;
            Point3d secondStart = new Point3d(0, 0.2, 0);
            Point3d secondEnd = secondStart + new Vector3d(Math.Cos(angleRadians) * 100, Math.Sin(angleRadians) * 100, 0);

            if (!nonLinear)
            {
                route.Parts.Add(new RoutePart { Curve = new Line(start, joint), Length = 100 });
                route.Parts.Add(new RoutePart { Curve = new Line(secondStart, secondEnd), Length = 100 });
            }
            else
            {
                // The polyline variant draws each part from far end to near end and marks it
                // Reverse with ManagedMapping, so the reversed mapping and the PolylineTrack
                // length path are used; with two vertices no interior breaks are added.
                var endpoints = new[] {
                    new[] { joint, start },
                    new[] { secondEnd, secondStart }
                };
                foreach (var points in endpoints)
                {
                    var polyline = new Polyline();
                    polyline.AddVertexAt(0, new Point2d(points[0].X, points[0].Y), 0, 0, 0);
                    polyline.AddVertexAt(1, new Point2d(points[1].X, points[1].Y), 0, 0, 0);
                    route.Parts.Add(new RoutePart { Curve = polyline, Reverse = true, Length = 100, ManagedMapping = true });
                }
            }
            route.Length = 200;
            return route;
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("JSDTESTRAILSMOOTH")]
        public void Run()
        {
            if (!Licensing.LicenseManager.CheckLicense()) { return; }
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) { return; }
            checks = 0;
            try
            {
                foreach (bool nonLinear in new[] { false, true })
                {
                    // A half-degree kink and a 0.2 gap are within the blend limits.
                    using var route = BuildRoute(0.5, nonLinear);
                    Point3d start = route.Start, end = route.End;
                    Point3d junction = route.At(100);
                    var lineEndpoints = route.Parts.Select(part => new[] { part.Curve.StartPoint, part.Curve.EndPoint }).ToArray();
                    using (var smoother = new SmoothingScope(route))
                    {
                        Check(smoother.Count == 1, UiText.StringTable.alP());
                        Check(route.Start == start && route.End == end && route.Length == 200, UiText.StringTable.alp());
                        // One blend yields nine stations.
                        Check(smoother.Stations.Count() == 9, UiText.StringTable.alQ());
                        Point3d before = route.At(100 - 0.000001);
                        Point3d after = route.At(100 + 0.000001);
                        // The smoothed route must close the 0.2 gap to under 1e-5 and the kink to
                        // under 1e-6 radians.
                        Check(before.DistanceTo(after) < 0.00001, UiText.StringTable.alq());
                        Check(route.Tangent(100 - 0.000001).GetAngleTo(route.Tangent(100 + 0.000001)) < 0.000001, UiText.StringTable.alR());
                        // A nested scope must neither replace nor remove the outer smoothing, so
                        // the joint stays moved inside it and after it.
                        using (var nested = new SmoothingScope(route))
                        {
                            Check(route.At(100).DistanceTo(junction) > 0.01, UiText.StringTable.alr());
                        }
                        Check(route.At(100).DistanceTo(junction) > 0.01, UiText.StringTable.alS());
                        for (int index = 0; index < route.Parts.Count; index++)
                        {
                            Check(route.Parts[index].Curve.StartPoint == lineEndpoints[index][0] &&
                                route.Parts[index].Curve.EndPoint == lineEndpoints[index][1], UiText.StringTable.als());
                        }
                    }
                    // Disposing the outer scope must restore the exact unsmoothed junction.
                    Check(route.RailSmoothing == null && route.At(100) == junction, UiText.StringTable.alT());
                    try
                    {
                        // Dispose must still run when the body throws.
                        using (new SmoothingScope(route))
                        {
                            throw new InvalidOperationException(UiText.StringTable.alt());
                        }
                    }
                    catch (InvalidOperationException) { }
                    Check(route.RailSmoothing == null && route.At(100) == junction, UiText.StringTable.alU());
                }
                // A 5 degree kink exceeds the angle limit, so no blend is made.
                using (var straight = BuildRoute(5, false))
                using (var smoother = new SmoothingScope(straight))
                {
                    Check(smoother.Count == 0, UiText.StringTable.alu());
                }
                document.Editor.WriteMessage(UiText.StringTable.alV(), checks);
            }
            catch (Exception failure) { document.Editor.WriteMessage(UiText.StringTable.alv(), failure.Message); }
        }
    }
}
