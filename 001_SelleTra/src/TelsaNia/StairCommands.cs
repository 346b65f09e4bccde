using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using App.FieldReset;
using Licensing;
using SelleTra;
using Stairs;
using UiText;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TelsaNia
{
    /// <summary>
    /// The plan stair of the designer's types 0 and 5: straight treads before and after a run of
    /// winders swept about one centre (FlightLayout), drawn from the settings of TelsaNia.StairForm,
    /// or a surveyed stair (StairModel) drawn with the same settings.
    /// </summary>
    internal sealed class StairCommands
    {
        internal void RunCore() => RunDesigner<StairForm>(0, (db, form, centre) => Emit(db, form.Value, centre, null, null, false));

        /// <summary>Shows the form inside the designer's loop at the type, then asks for the centre and draws the stair.</summary>
        internal static void RunDesigner<TForm>(int type, Action<Database, TForm, Point3d> emit) where TForm : Form, new()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                // Every length is taken as millimetres, as in the straight stair.
                if (doc.Database.Insunits != UnitsValue.Millimeters) throw new ArgumentException("Save your drawing in millimetres before generating this live stair.");
                using var form = new TForm();
                if (StairDesigner.ShowDialog(form, type, false) != DialogResult.OK) return;
                PromptPointResult centre = doc.Editor.GetPoint("\nPick stair centre: ");
                if (centre.Status != PromptStatus.OK) return;
                emit(doc.Database, form, centre.Value);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { doc.Editor.WriteMessage("\nStair: " + ex.Message); }
        }

        /// <summary>
        /// One part per tread (plus the FFL tread) about the origin: X, Y is the centre the part
        /// turns about, or for a straight part the point its nosing line starts from.
        /// </summary>
        internal static List<FlightPart> Layout(Settings s, Point3d origin) =>
            FlightLayout.Build(s.Count, s.StraightBefore, s.StraightAfter, s.BeforeGoing, s.AfterGoing, s.Sweep, s.Start, s.CW, s.Check, origin.X, origin.Y,
                includeFFLTread: s.IncludeFFLTread, fflGoing: s.FFLGoing);

        /// <summary>
        /// The turn of one winder, as FlightLayout shares the sweep (less an FFL tread's turn when no
        /// straight follows) over the winders; 0 when there are none.
        /// </summary>
        internal static double TreadAngle(Settings s)
        {
            int middle = s.Count - s.StraightBefore - s.StraightAfter;
            double tread = s.IncludeFFLTread && s.StraightAfter == 0 && s.Check > 0 ? s.FFLGoing / s.Check : 0;
            return middle > 0 ? (s.Sweep * Math.PI / 180 - tread) / middle : 0;
        }

        /// <summary>
        /// The radius of a stringer's centre: its offset outward from the inner or outer edge, with
        /// position 1 and 2 moving it half its width out or in, as for the straight stair.
        /// </summary>
        internal static double StringerRadius(Settings s, bool inner)
        {
            double width = inner ? s.SInnerWidth : s.SOuterWidth;
            int position = inner ? s.SInnerPosition : s.SOuterPosition;
            double offset = (inner ? s.SInnerOffset : s.SOuterOffset) + (position == 1 ? width / 2 : position == 2 ? -width / 2 : 0);
            return inner ? s.Inner - offset : s.Outer + offset;
        }

        /// <summary>A handrail's centre radius: its offset from the edge, outward (larger radius) or inward.</summary>
        internal static double HandrailRadius(Settings s, bool inner) =>
            inner ? s.Inner + (s.HInnerOutward ? 1 : -1) * s.HInnerOffset : s.Outer + (s.HOuterOutward ? 1 : -1) * s.HOuterOffset;

        internal static void ValidateStringers(Settings s)
        {
            if (s.StringerMode == 1) return;
            if (s.SInnerEnabled && StringerRadius(s, true) - s.SInnerWidth / 2 <= 0) throw new ArgumentException("The inner stringer crosses the stair centre.");
            if (s.SInnerEnabled && s.SOuterEnabled && StringerRadius(s, true) + s.SInnerWidth / 2 >= StringerRadius(s, false) - s.SOuterWidth / 2)
                throw new ArgumentException("The stringers overlap.");
        }

        internal static void ValidateHandrails(Settings s)
        {
            if (s.HInnerEnabled && HandrailRadius(s, true) <= 0) throw new ArgumentException("The inner handrail crosses the stair centre.");
            if (s.HInnerEnabled && s.HOuterEnabled && HandrailRadius(s, true) >= HandrailRadius(s, false)) throw new ArgumentException("The inner handrail lies outside the outer handrail.");
        }

        /// <summary>The riser faces (setback, finish and steel) must stand within the shortest going, which is at the inner edge.</summary>
        internal static void ValidateRisers(Settings s)
        {
            if (!s.IncludeRisers && !s.IncludeSteelRisers) return;
            double depth = s.RiserSetback + s.RiserFinishDepth + (s.IncludeSteelRisers ? s.RiserSteelThickness : 0);
            double going = Layout(s, Point3d.Origin).Min(p => p.Straight ? p.Length : s.Inner * p.Sweep);
            if (depth >= going) throw new ArgumentException("The risers are deeper than the shortest going (" + going.ToString("0.#", CultureInfo.InvariantCulture) + " mm).");
        }

        /// <summary>The line of one tread at a radius: an arc about the centre, a straight line, or for square winders the blend toward the square.</summary>
        internal static Polyline ReferenceArc(Settings s, int i, double radius, double z, Point3d origin) => ReferenceArc(s, Layout(s, origin)[i], radius, z);

        static Polyline ReferenceArc(Settings s, FlightPart part, double radius, double z) =>
            s.SquareWinders && !part.Straight ? SquareWinder.Reference(s, part, radius, z) : Line(s.CW, part, radius, z);

        /// <summary>
        /// The outline of tread i between two radii (NaN: the inner and outer edge), front reaching
        /// forward of the nosing and back taken off its rear. Where a straight part meets a winder the
        /// rounded outline of TreadOutlines is used.
        /// </summary>
        internal static Polyline Outline(Settings s, int i, double front, double back, double z, Point3d origin, string layer, double firstRadius, double secondRadius)
        {
            double first = double.IsNaN(firstRadius) ? s.Inner : firstRadius, second = double.IsNaN(secondRadius) ? s.Outer : secondRadius;
            Polyline outline = TreadOutlines.BuildTreadPolyline(s, i, front, back, z, origin, first, second);
            if (outline == null)
            {
                FlightPart part = Layout(s, origin)[i];
                outline = s.SquareWinders && !part.Straight ? SquareWinder.Outline(s, part, first, second, front, back, z) : Plain(s.CW, part, first, second, front, back, z);
            }
            if (layer != null) outline.Layer = layer;
            return outline;
        }

        /// <summary>The steel tread: the tread outline between the stringers' inner faces, or the edges where there is no stringer.</summary>
        internal static Polyline SteelOutline(Settings s, int i, double front, double back, double z, Point3d origin) =>
            Outline(s, i, front, back, z, origin, null, SteelRadius(s, true), SteelRadius(s, false));

        /// <summary>
        /// The finish riser face in front of tread k (k = Count: behind the last tread), offset
        /// behind the riser setback: inner and outer point at the tread below, then outer and inner
        /// under the finish of tread k.
        /// </summary>
        internal static Point3d[] RiserFacePoints(Settings s, int k, Point3d origin, double offset, double firstRadius, double secondRadius)
        {
            double rise = s.Height / (s.Count + 1), bottom = origin.Z + s.Base + k * rise, top = origin.Z + s.Base + (k + 1) * rise - s.Finish;
            return Face(s, k, origin, s.RiserSetback + offset, double.IsNaN(firstRadius) ? s.Inner : firstRadius, double.IsNaN(secondRadius) ? s.Outer : secondRadius, bottom, top);
        }

        /// <summary>The steel riser face: between the stringers, from under the steel of the tread below up to the steel of tread k.</summary>
        internal static Point3d[] SteelRiserPoints(Settings s, int k, Point3d origin, double offset)
        {
            double rise = s.Height / (s.Count + 1), bottom = origin.Z + s.Base + k * rise - (k == 0 ? 0 : s.Finish + s.Steel), top = origin.Z + s.Base + (k + 1) * rise - s.Finish;
            return Face(s, k, origin, s.RiserSetback + offset, SteelRadius(s, true), SteelRadius(s, false), bottom, top);
        }

        /// <summary>Draws a surveyed stair (JSDSURVEYSTAIR, JSDPOLYLINESTAIR) or redraws it in place over its saved record.</summary>
        internal static void EmitSurvey(Settings s, Point3d origin, XElement saved, StairModel survey, bool redraw) =>
            Emit(AcadApp.DocumentManager.MdiActiveDocument.Database, s, origin, saved, survey, redraw);

        static double SteelRadius(Settings s, bool inner) =>
            inner ? (s.SInnerEnabled ? StringerRadius(s, true) + s.SInnerWidth / 2 : s.Inner) : (s.SOuterEnabled ? StringerRadius(s, false) - s.SOuterWidth / 2 : s.Outer);

        /// <summary>
        /// A point of a part at a radius, ahead of the part's front (or rear) by a distance along
        /// the travel: straight parts move along the travel, winders turn by the angle whose sine is
        /// distance over radius, as TreadOutlines rounds them.
        /// </summary>
        internal static Point2d At(bool cw, FlightPart part, double radius, double behind, bool rear)
        {
            double sign = cw ? -1 : 1;
            if (part.Straight)
            {
                double along = (rear ? part.Length : 0) + behind;
                return new Point2d(part.X + radius * Math.Cos(part.Angle) - sign * Math.Sin(part.Angle) * along, part.Y + radius * Math.Sin(part.Angle) + sign * Math.Cos(part.Angle) * along);
            }
            double angle = part.Angle + sign * ((rear ? part.Sweep : 0) + Math.Asin(behind / radius));
            return new Point2d(part.X + radius * Math.Cos(angle), part.Y + radius * Math.Sin(angle));
        }

        internal static Polyline Plain(bool cw, FlightPart part, double first, double second, double front, double back, double z)
        {
            double bulge(double radius) => part.Straight ? 0 : Math.Tan((cw ? -1 : 1) * (part.Sweep - Math.Asin(back / radius) + Math.Asin(front / radius)) / 4);
            var outline = new Polyline();
            // Front edge from the first radius to the second, down the second side, back along the
            // rear and up the first side, as TreadOutlines orders its vertices.
            outline.AddVertexAt(0, At(cw, part, first, -front, false), 0, 0, 0);
            outline.AddVertexAt(1, At(cw, part, second, -front, false), bulge(second), 0, 0);
            outline.AddVertexAt(2, At(cw, part, second, -back, true), 0, 0, 0);
            outline.AddVertexAt(3, At(cw, part, first, -back, true), -bulge(first), 0, 0);
            outline.Closed = true;
            outline.Elevation = z;
            return outline;
        }

        static Point3d[] Face(Settings s, int k, Point3d origin, double behind, double first, double second, double bottom, double top)
        {
            List<FlightPart> parts = Layout(s, origin);
            bool rear = k >= parts.Count;
            FlightPart part = parts[Math.Min(k, parts.Count - 1)];
            Point3d[] face = Face(s.CW, part, rear, behind, first, second, bottom, top);
            if (s.SquareWinders && !part.Straight && !rear)
            {
                Point3d outer = SquareWinder.OuterPoint(s, part, second, behind, 0);
                face[1] = new Point3d(outer.X, outer.Y, bottom); face[2] = new Point3d(outer.X, outer.Y, top);
            }
            return face;
        }

        /// <summary>A riser face across a part at its front (or rear), behind by a distance: inner and outer point at the bottom, then outer and inner at the top.</summary>
        internal static Point3d[] Face(bool cw, FlightPart part, bool rear, double behind, double first, double second, double bottom, double top)
        {
            Point2d a = At(cw, part, first, behind, rear), b = At(cw, part, second, behind, rear);
            return new[] { new Point3d(a.X, a.Y, bottom), new Point3d(b.X, b.Y, bottom), new Point3d(b.X, b.Y, top), new Point3d(a.X, a.Y, top) };
        }

        /// <summary>A part's line at a radius: an arc about the part's centre, or a straight line along the travel.</summary>
        internal static Polyline Line(bool cw, FlightPart part, double radius, double z)
        {
            var line = new Polyline();
            line.AddVertexAt(0, At(cw, part, radius, 0, false), part.Straight ? 0 : Math.Tan((cw ? -1 : 1) * part.Sweep / 4), 0, 0);
            line.AddVertexAt(1, At(cw, part, radius, 0, true), 0, 0, 0);
            line.Elevation = z;
            return line;
        }

        /// <summary>The plan lines, treads, steel, risers and concrete of a parametric stair, on the layers a surveyed stair uses.</summary>
        static void AddPlanEntities(Settings s, Point3d origin, List<Entity> entities, List<string> layers)
        {
            List<FlightPart> parts = Layout(s, origin);
            double rise = s.Height / (s.Count + 1);
            for (int i = 0; i < parts.Count; i++)
            {
                FlightPart part = parts[i];
                double z = origin.Z + s.Base + (i + 1) * rise;
                StairModel.AddNamedEntity(entities, layers, ReferenceArc(s, part, s.Inner, z), StringTable.GetString1319());
                StairModel.AddNamedEntity(entities, layers, ReferenceArc(s, part, s.Outer, z), StringTable.GetString1320());
                if (s.StringerMode == 1) StairModel.AddNamedEntity(entities, layers, ReferenceArc(s, part, (s.Inner + s.Outer) / 2, z), StringTable.GetString1323());
                else
                {
                    if (s.SInnerEnabled) StairModel.AddNamedEntity(entities, layers, ReferenceArc(s, part, StringerRadius(s, true), z), StringTable.GetString1321());
                    if (s.SOuterEnabled) StairModel.AddNamedEntity(entities, layers, ReferenceArc(s, part, StringerRadius(s, false), z), StringTable.GetString1322());
                }
                if (s.HInnerEnabled) StairModel.AddNamedEntity(entities, layers, ReferenceArc(s, part, HandrailRadius(s, true), z), StringTable.GetString1326());
                if (s.HOuterEnabled) StairModel.AddNamedEntity(entities, layers, ReferenceArc(s, part, HandrailRadius(s, false), z), StringTable.GetString1327());
                // The FFL tread has no riser behind it, so nothing is taken off its back.
                StairModel.AddNamedEntity(entities, layers, Outline(s, i, s.Front, part.FFLTread ? 0 : s.Back, z, origin, null, double.NaN, double.NaN), StringTable.GetString1328());
                if (!s.IncludeSteel) continue;
                if (BullnoseTreads.Active(s, i)) BullnoseTreads.Steel(s, i, origin, entities, layers);
                else if (StairSteelBuilder.HasSteelRisers(s))
                {
                    // Mode 1 folds each tread down into the riser below it, mode 2 up into the riser behind.
                    int riser = s.FoldMode == 1 ? i : i + 1;
                    if (StairSteelBuilder.IsSteelRiserAt(s, riser)) StairSteelBuilder.AddSteelFlightPart(s, i, riser, origin, z - s.Finish, part, entities, layers);
                }
                else StairModel.AddNamedEntity(entities, layers, SteelOutline(s, i, s.Front + s.SFront, part.FFLTread ? 0 : s.Back - s.SBack, z - s.Finish, origin), StringTable.GetString793() + StringTable.GetString1333());
            }
            if (s.IncludeRisers)
                for (int k = 0; k <= s.Count; k++)
                {
                    if (k == 0 && !s.FirstRiser || k == s.Count && !s.LastRiser) continue;
                    Point3d[] face = RiserFacePoints(s, k, origin, 0, double.NaN, double.NaN);
                    StairModel.AddNamedEntity(entities, layers, new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(face), true), StringTable.GetString1336());
                }
            if (s.StructureType == 1) StairConcrete.CreateFlightConcrete(entities, layers, s, origin);
            LiveStairSolids.Add(entities, layers, s.Finish, s.Steel, s.FinishedTreadSolid, s);
        }

        /// <summary>Builds the stair's entities (a survey's, or the parametric plan's) and writes them.</summary>
        static void Emit(Database db, Settings s, Point3d origin, XElement old, StairModel survey, bool redraw)
        {
            LicenseManager.RequireLicense();
            TrayModel.NormalizeSettings(s);
            var entities = new List<Entity>();
            var layers = new List<string>();
            try
            {
                if (survey != null)
                {
                    // The survey is drawn where it was measured; the origin moves it with its plan.
                    survey.AddStairEntities(s, entities, layers);
                    Matrix3d move = Matrix3d.Displacement(origin - Point3d.Origin);
                    foreach (Entity e in entities) e.TransformBy(move);
                }
                else AddPlanEntities(s, origin, entities, layers);
                Write(db, s, origin, old, entities, layers, s.NoTreadFinishes, survey?.ToXml(), s.Count + 1, s.Height / (s.Count + 1), redraw);
            }
            catch
            {
                foreach (Entity e in entities) if (e.ObjectId.IsNull && !e.IsDisposed) e.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Joins the steps and writes the entities with the plan record, as the straight stair
        /// does: one record holding the id, origin, settings (and any survey), the record's text on
        /// every part, and on an update the old parts replaced in the same transaction.
        /// </summary>
        internal static void Write(Database db, object s, Point3d origin, XElement old, List<Entity> entities, List<string> layers, bool noTreadFinishes, XElement survey, int risers, double rise, bool quiet)
        {
            StairBuilder.ConnectSteps(entities, layers, noTreadFinishes);
            StairBuilder2.ApplyDefaultAttributes(entities, s, rise);
            var plan = new XElement(StringTable.GetString68(),
                new XAttribute(StringTable.GetString33(), old != null ? (string)old.Attribute(StringTable.GetString33()) : Guid.NewGuid().ToString(StringTable.GetString64())),
                new XAttribute(StringTable.GetString65(), origin.X), new XAttribute(StringTable.GetString66(), origin.Y), new XAttribute(StringTable.GetString67(), origin.Z),
                new XElement(StringTable.GetString68(), s.GetType().GetFields().Select(x => new XAttribute(x.Name, Convert.ToString(x.GetValue(s), CultureInfo.InvariantCulture)))),
                survey);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LiveRecords.Replace(db, tr, SurveyPolylineHelpers.Store, StringTable.GetString69(), plan, old, entities, layers, StringTable.GetString62());
                StairPalette.Apply(db, tr, layers);
                string text = plan.ToString(SaveOptions.DisableFormatting);
                foreach (Entity e in entities)
                {
                    Persistence.Set(tr, e, StringTable.GetString69(), text);
                    StairBuilder.SaveStepData(tr, e);
                }
                LiveHoles.Apply(db);
                tr.Commit();
            }
            // A redraw (landings reassigned, sources changed) is quiet; a new stair is reported.
            if (quiet) return;
            AcadApp.DocumentManager.MdiActiveDocument.Editor.Regen();
            AcadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nStair drawn: {0} risers of {1:0.##} mm.", risers, rise);
        }
    }
}
