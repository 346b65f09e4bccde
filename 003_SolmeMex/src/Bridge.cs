/*
 * Turns a selected source solid into one native Advance Steel object and returns the handle of
 * that object's model representation. The object is a straight beam, a single plate, a plate with
 * one fold, or a special part placed from a block. Convert picks the builder from the request's
 * target and from the shapes the request says were recognised. Each builder writes its object to
 * the database and disposes it if a later step throws. Convert then puts the object on a category
 * layer and compares its ACIS bodies with the source solids. It commits the document only when
 * they match, and DeleteCreated later erases such an object by handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Profiles;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AutoCAD.ApplicationServices;
using SelleTra;
using ADB = Autodesk.AutoCAD.DatabaseServices;

namespace SolmeMex {

    /// <summary>
    /// In-process Advance Steel host implementation.
    /// </summary>
    public sealed class Bridge : IAdvanceSteelBridge, IAdvanceSteelHost {
        /// <summary>
        /// Verifies that this add-in is inside an AutoCAD/Advance Steel context.
        /// </summary>
        public void ValidateHost() {
            // Opens document access and lists the model object ids, then discards them, so the
            // method's only effect is whether these calls succeed or throw.
            using (new DocumentAccess(null, true, false)) {
                ObjectId[] ids;
                DatabaseManager.GetModelObjectIds(out ids);
            }
        }

        /// <summary>
        /// P and V copy AutoCAD points and vectors into the Advance Steel geometry types one
        /// component at a time; nothing is scaled or transformed.
        /// </summary>
        private static Point3d P(Autodesk.AutoCAD.Geometry.Point3d p) {
            return new Point3d(p.X, p.Y, p.Z);
        }

        private static Vector3d V(Autodesk.AutoCAD.Geometry.Vector3d v) {
            return new Vector3d(v.X, v.Y, v.Z);
        }

        /// <summary>
        /// Maps Kind to a dynamic profile. "Flat" uses Width and Height, "RHS" adds Wall with zero
        /// corner radii, and "CHS" or "Round" use Width as the diameter and Wall as the thickness.
        /// Any other kind throws before anything is written.
        /// </summary>
        private static StraightBeam Beam(AdvanceBeamDefinition definition) {
            ProfileType type;
            if (definition.Kind == "Flat") {
                type = new ProfileTypeF { B = definition.Width, H = definition.Height };
            } else if (definition.Kind == "RHS") {
                type = new ProfileTypeH { B = definition.Width, H = definition.Height, S = definition.Wall, R1 = 0.0, R2 = 0.0 };
            } else if (definition.Kind == "CHS" || definition.Kind == "Round") {
                type = new ProfileTypeR { D = definition.Width, T = definition.Wall };
            } else {
                throw new ArgumentException("Unsupported native beam section.");
            }
            string profileName;
            using (type) {
                profileName = ProfilesManager.RegisterDynamic(type);
                // The registered name is stored back on the definition before it is checked, so a
                // blank name also ends up there when the exception is thrown.
                definition.ProfileName = profileName;
                if (string.IsNullOrWhiteSpace(profileName)) {
                    throw new InvalidOperationException("Advance Steel could not register the measured section dimensions.");
                }
            }
            var beam = new StraightBeam(profileName, P(definition.Start), P(definition.End), V(definition.Up));
            try {
                // The measured start and end points are the middle of the section
                // (AdvanceBeamGeometry), so the section is centred on the system line.
                beam.RefAxis = Autodesk.AdvanceSteel.Modelling.Beam.eRefAxis.RefAxCenter;
                // The beam is written before Cut runs, so the end features are added to a beam
                // that already has a database entry.
                beam.WriteToDb();
                Cut(beam, definition.Start, definition.StartNormal, Autodesk.AdvanceSteel.Modelling.Beam.eEnd.kStart);
                Cut(beam, definition.End, definition.EndNormal, Autodesk.AdvanceSteel.Modelling.Beam.eEnd.kEnd);
                return beam;
            } catch {
                // On any failure the beam is disposed and the exception rethrown, so no half-built
                // beam reaches Convert.
                beam.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Shortens one beam end to the plane through point with the given normal. When that normal
        /// lies within about 1e-12 of parallel to the beam axis, the end is already square and no
        /// feature is added. For example, a beam along Z with normal (0,0,1) gives a dot product of
        /// 1 and returns.
        /// </summary>
        private static void Cut(StraightBeam beam, Autodesk.AutoCAD.Geometry.Point3d point, Autodesk.AutoCAD.Geometry.Vector3d normal, Autodesk.AdvanceSteel.Modelling.Beam.eEnd end) {
            var axis = beam.GetPointAtEnd() - beam.GetPointAtStart();
            var axisNormal = new Autodesk.AutoCAD.Geometry.Vector3d(axis.x, axis.y, axis.z).GetNormal();
            if (Math.Abs(normal.GetNormal().DotProduct(axisNormal)) > 0.999999999999) return;
            // The shortening is created with zero length; its real position comes from Set, which
            // is called after the feature is attached.
            using (var cut = new BeamShortening(end, 0.0)) {
                beam.AddFeature(cut);
                var id = cut.GetObjectId();
                // The feature is written here only if AddFeature did not already give it a
                // database id.
                if (id == null || id.IsNull()) cut.WriteToDb();
                cut.Set(P(point), V(normal), end);
            }
        }

        /// <summary>
        /// Builds a plate in the plane through the first middle point. If PlateContours is
        /// supplied, that contour data later replaces the initial outline and adds holes.
        /// </summary>
        private static Plate NativePlate(AdvanceConversionRequest request) {
            var normal = request.PlateNormal.GetNormal();
            var points = request.PlateMiddle;
            if (points == null || points.Length < 2) throw new ArgumentException("No native plate contour was recognised.");
            var contour = points;
            // With only two points there is no outline, so a square is built around points[0]
            // whose half-side is their distance plus 1. Points 100 apart give corners at ±101
            // along each in-plane axis, which is a 202 by 202 square.
            if (points.Length < 3) {
                var length = normal.GetPerpendicularVector().GetNormal();
                var width = normal.CrossProduct(length).GetNormal();
                var offset = points[0].DistanceTo(points[1]) + 1.0;
                contour = new[] { points[0] + length * offset + width * offset, points[0] - length * offset + width * offset, points[0] - length * offset - width * offset, points[0] + length * offset - width * offset };
            }
            var plate = new Plate(new Plane(P(points[0]), V(normal)), contour.Select(P).ToArray(), request.Thickness) { Portioning = 0.5 };
            try {
                plate.WriteToDb();
                // The first contour replaces the outer outline. Each later contour becomes a
                // contour notch, cut through along the plate normal.
                if (request.PlateContours != null && request.PlateContours.Length > 0) {
                    var outer = request.PlateContours[0];
                    using (var line = Polyline3d.CreateFromVerticesAndBulges(outer.Points.Select(P).ToArray(), outer.Bulges, V(normal), true, 0.001)) {
                        IEnumerable<ObjectId> added;
                        IEnumerable<ObjectId> removed;
                        plate.SetOuterContour(line, out added, out removed);
                    }
                    foreach (var contourData in request.PlateContours.Skip(1)) {
                        using (var hole = Polyline3d.CreateFromVerticesAndBulges(contourData.Points.Select(P).ToArray(), contourData.Bulges, V(normal), true, 0.001))
                        using (var notch = new PlateContourNotch(plate, 0, hole, V(normal), V(normal.GetPerpendicularVector().GetNormal()))) { plate.AddFeature(notch); var id = notch.GetObjectId(); if (id == null || id.IsNull()) notch.WriteToDb(); }
                    }
                }
                return plate;
            } catch { plate.Dispose(); throw; }
        }

        /// <summary>
        /// Replaces a plate's or fold's outer outline with a closed polyline built from the
        /// contour's points and bulges; the added and removed ids are not used.
        /// </summary>
        private static void SetContour(PlateBase plate, AdvancePlateContour contour, Autodesk.AutoCAD.Geometry.Vector3d normal) {
            using (var line = Polyline3d.CreateFromVerticesAndBulges(contour.Points.Select(P).ToArray(), contour.Bulges, V(normal), true, 0.001)) {
                IEnumerable<ObjectId> added;
                IEnumerable<ObjectId> removed;
                plate.SetOuterContour(line, out added, out removed);
            }
        }

        private static FoldedPlate NativeFolded(AdvanceFoldDefinition definition) {
            var first = definition.First;
            var points = first.PlateMiddle;
            // Centre is the mean of the middle points. Corners (0,0,0), (10,0,0), (10,4,0) and
            // (0,4,0) have offsets from points[0] that sum to (20,8,0), and dividing by 4 gives
            // (5,2,0).
            var centre = points[0] + points.Aggregate(new Autodesk.AutoCAD.Geometry.Vector3d(0, 0, 0), (sum, p) => sum + (p - points[0])) / points.Length;
            var foldDirection = (definition.End - definition.Start).GetNormal();
            var firstDirection = first.PlateNormal.CrossProduct(foldDirection).GetNormal();
            // The extents along the fold line and across it in the plate's plane size a square
            // starting plate. Extents of 10 and 4 give a 10 by 10 square, and its real outline is
            // set on the main fold afterwards.
            var firstWidth = points.Max(p => (p - centre).DotProduct(foldDirection)) - points.Min(p => (p - centre).DotProduct(foldDirection));
            var firstLength = points.Max(p => (p - centre).DotProduct(firstDirection)) - points.Min(p => (p - centre).DotProduct(firstDirection));
            var main = new FoldedPlate(new Plane(P(centre), V(first.PlateNormal)), P(centre), Math.Max(firstWidth, firstLength), Math.Max(firstWidth, firstLength), first.Thickness) { Portioning = 0.5 };
            try {
                main.WriteToDb();
                using (var f = main.MainFold) { f.Portioning = 0.5; SetContour(f, first.PlateContours[0], first.PlateNormal); }
                var second = definition.Second;
                using (var added = new PlateFold(new Plane(P(second.PlateMiddle[0]), V(second.PlateNormal)), second.PlateMiddle.Select(P).ToArray(), second.Thickness)) {
                    added.Portioning = 0.5;
                    // The second plate is joined along the line from Start to End with the bend
                    // radius. The temporary fold object is disposed once ExtendBy returns.
                    main.ExtendBy(added, main.MainFoldId, P(definition.Start), P(definition.End), definition.Radius);
                }
                var folds = main.GetAllFolds();
                try {
                    // Exactly two folds must exist. The one whose id differs from the main fold is
                    // the added plate and gets the second contour.
                    if (folds.Length != 2) throw new InvalidOperationException("Advance Steel did not create both plate folds.");
                    foreach (var f in folds) if (f.Id != main.MainFoldId) SetContour(f, second.PlateContours[0], second.PlateNormal);
                } finally { foreach (var f in folds) f.Dispose(); }
                var relations = main.GetAllFoldRelations();
                try {
                    // Exactly one bend relation is required; its radius is set again before Update
                    // rebuilds the folded plate.
                    if (relations.Length != 1) throw new InvalidOperationException("Advance Steel did not create the bend relation.");
                    relations[0].Radius = definition.Radius;
                } finally { foreach (var relation in relations) relation.Dispose(); }
                main.Update();
                return main;
            } catch { main.Dispose(); throw; }
        }

        /// <summary>
        /// Creates and verifies one Advance Steel object from the selected source solid.
        /// </summary>
        public string Convert(AdvanceConversionRequest request) {
            var database = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            using (var access = new DocumentAccess(null, false, true)) {
                SpecialPart special = null;
                Plate nativePlate = null;
                AtomicElement modelled = null;
                try {
                    // Targets select the builder. "Advance Steel beam / flat" always means a beam,
                    // and "Advance Steel part" means a beam only when PreferBeam is set and a beam
                    // was recognised. "Advance Steel part" and "Advance Steel plate" otherwise
                    // give a folded plate when one was recognised, and a flat plate if not. Any
                    // other target places a special part.
                    var useBeam = request.Target == "Advance Steel beam / flat" || (request.Target == "Advance Steel part" && request.PreferBeam && request.Beam != null);
                    if (useBeam) {
                        if (request.Beam == null) throw new ArgumentException("No supported straight constant-section beam was recognised. Choose a native plate or Special part.");
                        modelled = Beam(request.Beam);
                    } else if ((request.Target == "Advance Steel part" || request.Target == "Advance Steel plate") && request.Folded != null) {
                        modelled = NativeFolded(request.Folded);
                    } else if (request.Target == "Advance Steel part" || request.Target == "Advance Steel plate") {
                        if (request.PlateMiddle == null || request.PlateMiddle.Length < 2) throw new ArgumentException("No supported native plate was recognised. Choose a beam / flat or Special part.");
                        nativePlate = NativePlate(request);
                        modelled = nativePlate;
                    } else {
                        // The special part is placed from the named block at scale 1.0, moved to
                        // SpecialOrigin with no rotation.
                        var transform = new Matrix3d();
                        transform.SetToTranslation(new Vector3d(request.SpecialOrigin.X, request.SpecialOrigin.Y, request.SpecialOrigin.Z));
                        special = new SpecialPart(transform);
                        special.SetBlock(request.BlockName, 1.0);
                        modelled = special;
                    }
                    // Only the special part is written here, because the beam and plate builders
                    // have already written their objects.
                    if (special != null) modelled.WriteToDb();
                    // Spaces and slashes in the category become hyphens to form the layer name,
                    // e.g. "Bracing / Rods" gives "WELROZO-AS-Bracing---Rods".
                    modelled.SetLayer("WELROZO-AS-" + request.Category.Replace(' ', '-').Replace('/', '-'), true);
                    var repr = DatabaseManager.GetReprId(modelled);
                    if (repr == null || repr.IsNull()) throw new InvalidOperationException("Advance Steel did not create a model representation.");
                    var expected = new List<ADB.Solid3d>();
                    var verified = new List<ADB.Solid3d>();
                    try {
                        using (var transaction = database.TransactionManager.StartTransaction()) {
                            // The source entity is found from its stored handle and broken into
                            // solids, which are then compared with the bodies Advance Steel
                            // generates.
                            var entity = (ADB.Entity)transaction.GetObject(LiveRecords.Resolve(database, request.SourceHandle), ADB.OpenMode.ForRead);
                            verified = AdvanceConversionGeometry.Solids(entity);
                            var created = modelled.CreateACIS().ToList();
                            foreach (var id in created) {
                                // Each generated body is cloned for the comparison, and the
                                // original is erased so it does not remain in the drawing when the
                                // transaction commits.
                                var body = transaction.GetObject(new ADB.ObjectId(id.AsOldId()), ADB.OpenMode.ForWrite) as ADB.Solid3d;
                                if (body == null) throw new InvalidOperationException("Advance Steel returned a non-solid verification body.");
                                expected.Add((ADB.Solid3d)body.Clone());
                                body.Erase();
                            }
                            // On a mismatch the exception leaves before either commit, so the
                            // document access commit is reached only for geometry that matched.
                            if (!AdvanceConversionGeometry.SameGeometry(verified, expected)) throw new InvalidOperationException("Advance Steel geometry differs from the source. Original retained; use Special part if a native conversion was selected.");
                            transaction.Commit();
                        }
                    } finally { foreach (var body in verified) body.Dispose(); foreach (var body in expected) body.Dispose(); }
                    // The handle is read before the final dispose; being a string, it stays valid
                    // after the object is disposed.
                    var handle = repr.Handle;
                    access.Commit();
                    return handle;
                } finally {
                    // The modelled object is disposed on success and on failure alike; the
                    // database entry is not removed by this.
                    if (modelled != null) modelled.Dispose();
                }
            }
        }

        /// <summary>
        /// Erases a model object that Advance Steel created, by its drawing handle.
        /// </summary>
        public void DeleteCreated(string handle) {
            using (var access = new DocumentAccess(null, false, true)) {
                var id = new ObjectId(LiveRecords.Resolve(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database, handle).OldIdPtr);
                // The drawing handle is resolved to its Advance Steel filer object. If none is
                // found, nothing is deleted, but the access is still committed.
                var filerId = DatabaseManager.GetFilerObjectId(id, false);
                if (filerId != null && !filerId.IsNull()) using (var item = DatabaseManager.Open(filerId)) item.DelFromDb();
                access.Commit();
            }
        }
    }
}
