/*
 * Tests drive SolmeMex.Bridge.Convert with AdvanceConversionRequest objects built over solids in a
 * fresh active drawing. They then open the created Advance Steel object through LiveRecords and
 * DatabaseManager to check its profile, contour or features. Drawing must come first in each test,
 * because it opens the document that the bridge and DocumentAccess work in. Add appends the source
 * solid and returns the handle string the request carries. Models counts the modelling objects
 * left behind, which shows that a refused or deleted conversion keeps none.
 */
using System;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.Profiles;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelleTra;
using Xunit;
using AsObjectId = Autodesk.AdvanceSteel.CADLink.Database.ObjectId;

namespace Tests
{
    // JSDASCONVERT's bridge (SolmeMex.Bridge) on the Advance Steel stand-in, with requests as ConvertRow makes them.
    public class AdvanceSteelBridgeTests
    {
        // A new drawing made the active document, as the host opens one.
        private static Database Drawing()
        {
            // Opening a Document on the new database makes it the document DocumentManager works
            // on, so each test starts with its own empty drawing.
            var db = new Database(true, false);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(new Document(db, "Bridge.dwg"));
            return db;
        }

        /// <summary>
        /// The solid only gets the handle the request refers to once Append has put it in the
        /// drawing.
        /// </summary>
        private static string Add(Database db, Solid3d solid)
        {
            Autodesk.AdvanceSteel.Shapes.Append(db, new[] { solid });
            return solid.Handle.ToString();
        }

        /// <summary>
        /// CreateBox centres the box on the origin, and the displacement by half of each size moves
        /// its corner there. Box(1025, 100, 10) therefore spans 0..1025 in X, 0..100 in Y and 0..10
        /// in Z, so its centre line runs along Y = 50, Z = 5.
        /// </summary>
        private static Solid3d Box(double x, double y, double z)
        {
            var solid = new Solid3d();
            solid.CreateBox(x, y, z);
            solid.TransformBy(Matrix3d.Displacement(new Vector3d(x / 2, y / 2, z / 2)));
            return solid;
        }

        /// <summary>
        /// The bridge returns an AutoCAD handle. LiveRecords maps it to an ObjectId, whose OldIdPtr
        /// is wrapped as an Advance Steel id, opened and cast to T; the cast throws if the created
        /// object is of another kind.
        /// </summary>
        private static T Created<T>(Database db, string handle) where T : FilerObject =>
            (T)DatabaseManager.Open(DatabaseManager.GetFilerObjectId(new AsObjectId(LiveRecords.Resolve(db, handle).OldIdPtr), false));

        private static int Models()
        {
            // The read is wrapped in a DocumentAccess. ids.Length is the number of modelling
            // objects in the drawing.
            using (new DocumentAccess(null, true, false)) { DatabaseManager.GetModelObjectIds(out var ids); return ids.Length; }
        }

        [Fact]
        public void FlatBeamIsCreatedWithItsProfileAndEndCutThenDeleted()
        {
            var db = Drawing();
            var cut = new Vector3d(1, 0.5, 0).GetNormal();
            var source = Box(1025, 100, 10);
            // The slicing plane passes through (1000, 50, 5) with normal -cut. This leaves a
            // sloped end face where the centre line meets X = 1000, matching End and EndNormal in
            // the definition below.
            source.Slice(new Plane(new Point3d(1000, 50, 5), -cut));
            // What AdvanceBeamGeometry.Recognise measures (its section fit reaches a hidden string): the section's middle
            // at the end faces, the height along up, the end faces' outward normals.
            var beam = new AdvanceBeamDefinition { Kind = "Flat", Width = 10, Height = 100, Start = new Point3d(0, 50, 5), End = new Point3d(1000, 50, 5),
                                                   Up = Vector3d.YAxis, StartNormal = -Vector3d.XAxis, EndNormal = cut };
            var bridge = new SolmeMex.Bridge();
            // Category and Target are the strings a conversion row supplies. The category also
            // names the layer checked further down.
            string handle = bridge.Convert(new AdvanceConversionRequest { SourceHandle = Add(db, source), Category = "Stair stringers", Target = "Advance Steel beam / flat", Beam = beam });

            using (new DocumentAccess(null, true, false))
            {
                // Advance Steel objects are read inside a DocumentAccess, as in Models.
                var made = Created<StraightBeam>(db, handle);
                Assert.Equal(beam.ProfileName, made.ProfileName);
                var profile = Assert.IsType<ProfileTypeF>(made.Profile);
                // A flat profile takes B from Width 10 and H from Height 100.
                Assert.Equal((10.0, 100.0), (profile.B, profile.H));
                // Exactly one shortening is expected, at the oblique end, placed at End with the
                // cut normal. The square start, whose normal is -X, gets none.
                var end = Assert.Single(made.Features.OfType<BeamShortening>());
                Assert.Equal((Beam.eEnd.kEnd, new Point3d(1000, 50, 5), cut), (end.End, end.Point, end.Normal));
            }
            // The created object lies on a layer built from the category, with its space turned
            // into a hyphen.
            Assert.Equal("WELROZO-AS-Stair-stringers", ((Entity)LiveRecords.Resolve(db, handle).GetObject(OpenMode.ForRead)).Layer);
            // The source is still the only Solid3d, so the conversion adds no AutoCAD solid of its
            // own.
            Assert.Single(db.Objects.OfType<Solid3d>());

            // Deleting through the bridge erases the record behind the handle and leaves no
            // modelling object in the drawing.
            bridge.DeleteCreated(handle);
            Assert.True(LiveRecords.Resolve(db, handle).IsErased);
            Assert.Equal(0, Models());
        }

        [Fact]
        public void RecognisedPlateIsCreatedWithItsContour()
        {
            var db = Drawing();
            var source = Box(400, 300, 10);
            var request = new AdvanceConversionRequest { SourceHandle = Add(db, source), Category = "Landings", Target = "Advance Steel plate" };
            // Recognise fills the request's thickness and contours from the 400 x 300 x 10 box and
            // reports success. Convert builds from those values.
            Assert.True(AdvancePlateGeometry.Recognise(source, request));

            string handle = new SolmeMex.Bridge().Convert(request);

            using (new DocumentAccess(null, true, false))
            {
                var plate = Created<Plate>(db, handle);
                Assert.Equal(request.PlateContours[0].Points, plate.Contour);
                // Thickness 10 is the box's Z size.
                Assert.Equal((10.0, 0.5), (plate.Thickness, plate.Portioning));
            }
        }

        // On a mismatch the document access is not committed: the new plate and its bodies are gone.
        [Fact]
        public void PlateThatDiffersFromTheSourceIsNotKept()
        {
            var db = Drawing();
            var source = Box(400, 300, 10);
            var request = new AdvanceConversionRequest { SourceHandle = Add(db, source), Category = "Landings", Target = "Advance Steel plate" };
            Assert.True(AdvancePlateGeometry.Recognise(source, request));
            // Changing the thickness after recognition makes the built plate disagree with the
            // source, so Convert throws.
            request.Thickness = 12;

            Assert.Throws<InvalidOperationException>(() => new SolmeMex.Bridge().Convert(request));
            // Nothing survives: no modelling object is left, and the source solid is the only
            // entity in the drawing.
            Assert.Equal(0, Models());
            Assert.Same(source, Assert.Single(db.Objects.OfType<Entity>()));
        }

        [Fact]
        public void UnsupportedBeamSectionIsRefused()
        {
            var db = Drawing();
            var request = new AdvanceConversionRequest { SourceHandle = Add(db, Box(1000, 50, 50)), Category = "Posts", Target = "Advance Steel beam / flat",
                                                         Beam = new AdvanceBeamDefinition { Kind = "Angle", Width = 50, Wall = 5, Start = new Point3d(0, 25, 25), End = new Point3d(1000, 25, 25), Up = Vector3d.ZAxis } };
            // An Angle section is refused with this message, and no modelling object is left
            // afterwards.
            Assert.Equal("Unsupported native beam section.", Assert.Throws<ArgumentException>(() => new SolmeMex.Bridge().Convert(request)).Message);
            Assert.Equal(0, Models());
        }
    }
}
