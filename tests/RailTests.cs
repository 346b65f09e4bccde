using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelleTra;
using Xunit;

namespace Tests
{
    // The rail parts as the code reaches them without a hidden string. Every
    // caller of HandrailBuilder, ArcFitting2, RailProfilePicker and HandrailDesign's route,
    // sample and profile members reads its settings through Workflow first, whose type
    // initializer reaches the string table, so those jobs stop there and have no test here.
    public class RailTests
    {
        [Fact]
        public void CaptureLeavesAPolylineToItsOwnKindsAndRefusesOneFacingDown()
        {
            // The profile capture (RailProfiles.Capture) tries SplineConverter first; a polyline is
            // neither spline nor ellipse, so the converter gives nothing and the capture goes on
            // with its own checks: closed, but its normal is -Z, not plan-parallel.
            using (var p = new Polyline { Normal = -Vector3d.ZAxis })
            {
                p.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                p.AddVertexAt(1, new Point2d(50, 0), 0, 0, 0);
                p.AddVertexAt(2, new Point2d(50, 40), 0, 0, 0);
                p.Closed = true;
                var e = Assert.Throws<ArgumentException>(() => RailProfiles.Capture(p, "rail"));
                Assert.StartsWith("Select a plan-parallel profile boundary", e.Message);
            }
        }
    }
}
