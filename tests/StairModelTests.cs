using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace Tests
{
    // StairModel's parts joined: an edge read from a polyline (ReadCurve, LevelCurves), extended at the
    // front and cut at the rear (ReversePath, LevelCurves; OffsetVertices, Entities) and written back
    // through PathPoint (Preview) by CreatePolyline (Entities), as the tread and riser outlines are built.
    public class StairModelTests
    {
        static object Call(string name, params object[] args) => Plugin.Call("Stairs.StairModel", name, args);

        [Fact]
        public void EdgeReadFromPolylineIsTrimmedAndWrittenBack()
        {
            using (var edge = new Polyline())
            {
                edge.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                edge.AddVertexAt(1, new Point2d(1000, 0), 0, 0, 0);
                object points = Call("TrimPolylineVertices", edge, 100.0, 200.0);
                using (var back = (Polyline)Call("CreatePolyline", points, 50.0, false))
                {
                    Assert.Equal(3, back.NumberOfVertices);
                    Assert.Equal(-100, back.GetPoint2dAt(0).X, 6);
                    Assert.Equal(800, back.GetPoint2dAt(2).X, 6);
                    Assert.Equal(900, back.Length, 6);
                    Assert.Equal(50, back.Elevation);
                }
            }
        }
    }
}
