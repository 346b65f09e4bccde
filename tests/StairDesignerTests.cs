using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace Tests
{
    // The plan stair behind JSDSTAIRPLAN / WELROZO90, after the licence check: treads laid out from
    // the settings (count, going, turn) as TreadOutlines rounds them and as the folded steel builder
    // cuts its tread.
    public class StairDesignerTests
    {
        [Fact]
        public void WinderAfterStraightTreadsIsRoundedOnTheLaidOutCentre()
        {
            // Six treads, two straight ones of 250 before four winders turning 90° about the origin.
            var s = new TelsaNia.Settings { Count = 6, StraightBefore = 2, BeforeGoing = 250, Sweep = 90, Inner = 500, Outer = 1500, Check = 1000, Height = 1400 };
            using (var tread = (Polyline)Plugin.Call("Licensing.TreadOutlines", "BuildTreadPolyline", s, 2, 100.0, 0.0, 400.0, Point3d.Origin, 500.0, 1500.0))
            {
                double turn = Math.PI / 8;
                Assert.Equal(6, tread.NumberOfVertices);
                // The nosing reaches 100 back over the straight tread below, then the winder's
                // outer edge turns one tread angle about the centre.
                Assert.Equal(500, tread.GetPoint2dAt(0).X, 6);
                Assert.Equal(-100, tread.GetPoint2dAt(0).Y, 6);
                Assert.Equal(1500 * Math.Cos(turn), tread.GetPoint2dAt(3).X, 6);
                Assert.Equal(1500 * Math.Sin(turn), tread.GetPoint2dAt(3).Y, 6);
                Assert.Equal(Math.Tan(turn / 4), tread.GetBulgeAt(2), 9);
                Assert.Equal(400, tread.Elevation);
            }
        }

        [Fact]
        public void SteelTreadFoldedDownStartsBehindTheRiserBetweenTheStringers()
        {
            // Fold mode 1 bends the steel tread down into the riser: its front stands behind the
            // riser setback, riser finish and one fold (steel radius plus thickness), and its sides
            // stop at the stringers' inner faces.
            var s = new TelsaNia.Settings { Count = 6, StraightBefore = 1, BeforeGoing = 250, Sweep = 90, Inner = 500, Outer = 1500, Check = 1000, FoldMode = 1, SFront = -25, SBack = -25 };
            using (var steel = (Polyline)Plugin.Call("App.FieldReset.StairSteelBuilder", "BuildSteelOutline", s, 0, Point3d.Origin, 150.0))
            {
                Assert.Equal(4, steel.NumberOfVertices);
                Assert.Equal(505, steel.GetPoint2dAt(0).X, 6);
                Assert.Equal(-250 + 25 + 25 + 12, steel.GetPoint2dAt(0).Y, 6);
                Assert.Equal(1495, steel.GetPoint2dAt(1).X, 6);
                Assert.Equal(-25, steel.GetPoint2dAt(2).Y, 6);
                Assert.Equal(150, steel.Elevation);
            }
        }

        [Fact]
        public void RiserFinishShortensTheTreadWithoutTheNosingOverlap()
        {
            // The tread depth less each offset that is on: here only the riser finish of 10.
            Assert.Equal(290.0, Plugin.Call("App.FieldReset.StationMath", "ResolveStart", 300.0, false, 20.0, true, 10.0, false));
        }
    }
}
