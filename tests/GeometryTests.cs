using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace Tests
{
    // The plug-in's geometry helpers fed with AutoCAD's points, vectors, polylines and splines,
    // each checked against a result worked out by hand.
    public class GeometryTests
    {
        static Polyline Pline(params double[] xyb)
        {
            var p = new Polyline();
            for (int i = 0; i < xyb.Length; i += 3) p.AddVertexAt(i / 3, new Point2d(xyb[i], xyb[i + 1]), xyb[i + 2], 0, 0);
            return p;
        }

        [Fact]
        public void TrackStationsRunAlongTheBulgeInTheMirroredPlane()
        {
            // A half circle of radius 1 from (0,0) to (2,0), then 3 up. The polyline lies 5 along
            // normal -Z, so its plane's X runs along world -X: the arc's midpoint (1,-1) is world
            // (-1,-1,-5), where travel runs along +X of the plane, world -X.
            using (var p = Pline(0, 0, 1, 2, 0, 0, 2, 3, 0))
            {
                p.Normal = -Vector3d.ZAxis; p.Elevation = 5;
                Type type = Plugin.Assembly.GetType("App.FieldReset.PolylineTrack");
                object track = Activator.CreateInstance(type, Plugin.Any, null, new object[] { p }, null);
                Func<string, object[], object> call = (name, args) => type.GetMethod(name, Plugin.Any).Invoke(track, args);
                Assert.Equal(Math.PI + 3, (double)type.GetProperty("Length", Plugin.Any).GetValue(track), 9);
                Assert.Equal(Math.PI, (double)call("ComputeArcLength", new object[] { 1, p }), 9);
                Assert.True(new Point3d(-1, -1, -5).IsEqualTo((Point3d)call("PointAt", new object[] { Math.PI / 2 })));
                Assert.True(new Point3d(-2, 1, -5).IsEqualTo((Point3d)call("PointAt", new object[] { Math.PI + 1 })));
                Assert.True(new Vector3d(-1, 0, 0).IsEqualTo((Vector3d)call("TangentAt", new object[] { Math.PI / 2 })));
            }
        }

        [Fact]
        public void WindingOfASurveyOutlineCountsItsBulges()
        {
            // The triangle (0,0) (2,0) (1,0.5) runs counter-clockwise (area 0.5), but a bulge of -1
            // on its base swings a half circle of area pi/2 up through it: the outline turns clockwise.
            using (var straight = Pline(0, 0, 0, 2, 0, 0, 1, 0.5, 0))
            using (var bulged = Pline(0, 0, -1, 2, 0, 0, 1, 0.5, 0))
            {
                straight.Closed = bulged.Closed = true;
                Assert.Equal(1, (int)Plugin.Call("Stairs.SurveyPolylineHelpers", "GetWindingDirection", straight));
                Assert.Equal(-1, (int)Plugin.Call("Stairs.SurveyPolylineHelpers", "GetWindingDirection", bulged));
            }
        }

        [Fact]
        public void SplineBoundsFollowTheCurveNotItsControlPoints()
        {
            // Quadratic, knots 0 0 0 1 2 2 2: inserting knot 1 again adds (3,0), splitting it into
            // the Béziers (0,0) (2,4) (3,0) and (3,0) (4,-4) (6,0), whose peaks are at y = 2 and -2.
            var points = new Point3dCollection(new[] { new Point3d(0, 0, 1), new Point3d(2, 4, 1), new Point3d(4, -4, 1), new Point3d(6, 0, 1) });
            using (var spline = new Spline(2, false, false, false, points, new DoubleCollection(new double[] { 0, 0, 0, 1, 2, 2, 2 }), new DoubleCollection(), 0, 0))
            {
                var box = (Extents3d)Plugin.Call("Licensing.SplineConverter", "GetBounds", spline);
                Assert.True(new Point3d(0, -2, 1).IsEqualTo(box.MinPoint, new Tolerance(1e-6, 1e-6)));
                Assert.True(new Point3d(6, 2, 1).IsEqualTo(box.MaxPoint, new Tolerance(1e-6, 1e-6)));
            }
        }

        [Fact]
        public void RailOffsetTowardsTheOtherRailWidensItsArc()
        {
            // The inner rail runs 100 along X, then a half circle of radius 100 about (100,100).
            // The outer rail starts 50 to its right, so the blend is the inner rail offset 50 to
            // the right: 100 along y = -50, then the half circle of radius 150 to (100,250).
            using (var inner = Pline(0, 0, 0, 100, 0, 1, 100, 200, 0))
            using (var outer = Pline(0, -50, 0, 100, -50, 0))
            using (var blend = (Polyline)Plugin.Call("Stairs.StairModel", "BlendPolylines", inner, outer, true, 50.0, false, 7.0))
            {
                Assert.Equal(3, blend.NumberOfVertices);
                Assert.True(new Point3d(100, -50, 7).IsEqualTo(blend.GetPoint3dAt(1)));
                Assert.True(new Point3d(100, 250, 7).IsEqualTo(blend.GetPoint3dAt(2)));
                Assert.Equal(1, blend.GetBulgeAt(1), 9);
                Assert.Equal(100 + 150 * Math.PI, blend.Length, 6);
            }
        }
    }
}
