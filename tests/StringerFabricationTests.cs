using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelleTra;
using Xunit;

namespace Tests
{
    // Stringer fabrication (JSDFABCREATE, JSDFABSPLIT, JSDFABDXF): the blank, split, bounds and etch
    // arithmetic that the commands run after their licence check, through the class's own code.
    public class StringerFabricationTests
    {
        static object Call(string name, object[] args) => Plugin.Call("SelleTra.StringerFabricationCommands", name, args);

        static Polyline Outline(params double[] xy)
        {
            var p = new Polyline();
            for (int i = 0; i < xy.Length; i += 2) p.AddVertexAt(i / 2, new Point2d(xy[i], xy[i + 1]), 0, 0, 0);
            p.Closed = true;
            return p;
        }

        // A split piece asking for saw fill, with no end allowances.
        static object[] SplitArgs(Polyline profile)
        {
            var type = typeof(StringerFabricationCommands).GetNestedType("SplitPart", BindingFlags.NonPublic);
            var part = Activator.CreateInstance(type);
            type.GetField("FillSaw").SetValue(part, true);
            return new object[] { profile, part, null, null, null };
        }

        [Fact]
        public void CreateBlankKeepsThePitchAtTheExtendedEnd()
        {
            // 2000 long rising 1000: a 300 end allowance adds 300 in X and 150 in Y, and one trim
            // line marks the old end.
            var args = new object[] { Outline(0, 0, 2000, 1000, 2000, 1300, 0, 300), 0.0, 300.0, false, null, null };
            var blank = (Polyline)Call("ViewedBlank", args);
            var trims = (List<Line>)args[4];
            Assert.Equal(6, blank.NumberOfVertices);
            Assert.Equal(2300, blank.GeometricExtents.MaxPoint.X, 6);
            Assert.Equal(1450, blank.GeometricExtents.MaxPoint.Y, 6);
            Assert.Equal(new Point3d(2000, 1000, 0), Assert.Single(trims).StartPoint);
        }

        [Fact]
        public void SplitSawFillPlanesTheSteppedTopToTheSlope()
        {
            // Steps of 200 x 100 on a 0.5 slope: the face runs from the highest step corner at
            // the slope (0,400 to 1000,900), and all nine step edges below it become saw cuts.
            var args = SplitArgs(Outline(0, 0, 1000, 500, 1000, 800, 800, 800, 800, 700, 600, 700, 600, 600, 400, 600, 400, 500, 200, 500, 200, 400, 0, 400));
            var blank = (Polyline)Call("SplitBlank", args);
            Assert.Equal("", args[4]);
            Assert.Equal(4, blank.NumberOfVertices);
            Assert.Equal(900, blank.GeometricExtents.MaxPoint.Y, 6);
            Assert.Equal(9, ((List<Line>)args[3]).Count);
            Assert.Empty((List<Line>)args[2]);
        }

        [Fact]
        public void SplitSawFillRefusesATopThatStepsBack()
        {
            var args = SplitArgs(Outline(0, 0, 1000, 500, 1000, 800, 600, 800, 700, 600, 0, 400));
            Assert.Null(Call("SplitBlank", args));
            Assert.Equal("slope found no single stable endpoint-rail path", args[4]);
        }

        [Fact]
        public void SplitCutsMustLeavePiecesThatFitTheBed()
        {
            var db = new Database(true, true);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var profile = Outline(0, 0, 5000, 0, 5000, 400, 0, 400);
                var id = space.AppendEntity(profile);
                tr.AddNewlyCreatedDBObject(profile, true);
                // The setup's default side and face are table names the bounds never read: it is made without them.
                var setup = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(StringerFabricationCommands).GetNestedType("FabricationSetup", BindingFlags.NonPublic));
                Func<double[], (bool Valid, string Reason)> bounds = cuts => ((bool, string))Call("FabProfileBounds", new object[] { new Document(db, "fab").Editor, setup, cuts.ToList(), id, tr });
                // 5000 long is over the 2960 bed; one cut at 2500 makes two pieces that fit.
                Assert.StartsWith("Piece 1: does not fit the bed", bounds(new double[0]).Reason);
                Assert.True(bounds(new[] { 2500.0 }).Valid);
            }
        }

        [Fact]
        public void CarriedEtchesAreClippedToThePiece()
        {
            var piece = new List<Point2d> { new Point2d(0, 0), new Point2d(200, 0), new Point2d(200, 100), new Point2d(0, 100) };
            var line = ((IEnumerable<Entity>)Call("CarryEtch", new object[] { new Line(new Point3d(-100, 50, 0), new Point3d(300, 50, 0)), piece })).ToList();
            Assert.Equal(new Point3d(200, 50, 0), ((Line)Assert.Single(line)).EndPoint);
            // A circle crossing the outline is not carried at all.
            Assert.Empty((IEnumerable<Entity>)Call("CarryEtch", new object[] { new Circle(new Point3d(190, 50, 0), Vector3d.ZAxis, 20), piece }));
        }
    }
}
