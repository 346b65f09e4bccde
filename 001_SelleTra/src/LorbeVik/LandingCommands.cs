/*
 * Builds a winder stair with a landing through the plan stair's designer. RunCore hands the form's
 * settings to Emit. Emit checks the licence and normalises the tray settings, then lays out the
 * sections with Layout. It draws reference lines, finish and steel outlines for every section,
 * then riser faces, then writes the record through Plan.Write. The stringer and handrail radius
 * helpers feed both the drawing and the Validate methods, so one radius rule serves both. Entities
 * gathered before a failure are disposed before the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Licensing;
using SelleTra;
using UiText;
using Plan = TelsaNia.StairCommands;

namespace LorbeVik
{
    /// <summary>
    /// The designer's type 1: a winder stair with a landing after step LandingAfter, curved on the
    /// reference radius or straight. One more rise than the plan stair is taken by the landing, so
    /// the height is shared over Count + 2 rises.
    /// </summary>
    internal sealed class LandingCommands
    {
        /// <summary>One tread or the landing, with its level.</summary>
        internal sealed class Section
        {
            /// <summary>
            /// Landing, FFLTread and Length simply read through to this part; Z is the only value
            /// the section adds.
            /// </summary>
            internal FlightPart Part;
            internal double Z;
            internal bool Landing => Part.Landing;
            internal bool FFLTread => Part.FFLTread;
            internal double Length => Part.Length;
        }

        /// <summary>
        /// Designer type 1 calls back with the database, the form and the picked centre; the form's
        /// Value is the Settings that Emit draws.
        /// </summary>
        internal void RunCore() => Plan.RunDesigner<StairForm>(1, (db, form, centre) => Emit(db, form.Value, centre));

        /// <summary>
        /// The landing's length: with AutoLanding the span between the stringer centres (the stair
        /// width when they sit on the edges), else the length given.
        /// </summary>
        internal static double LandLength(Settings s) => s.AutoLanding ? StringerRadius(s, false) - StringerRadius(s, true) : s.LandingLength;

        internal static List<Section> Layout(Settings s, Point3d origin)
        {
            // With Height 2800 and Count 12 the rise is 2800 / 14 = 200, so section 0 stands at
            // Base + 200 above the origin and each later section one rise higher.
            double rise = s.Height / (s.Count + 2);
            return FlightLayout.Build(s.Count, s.StraightBefore, s.StraightAfter, s.BeforeGoing, s.AfterGoing, s.Sweep, s.Start, s.CW, s.Check, origin.X, origin.Y,
                    s.LandingAfter, LandLength(s), s.StraightLanding, s.IncludeFFLTread, s.FFLGoing)
                .Select((part, i) => new Section { Part = part, Z = origin.Z + s.Base + (i + 1) * rise }).ToList();
        }

        /// <summary>One winder's turn: the sweep less a curved landing's and an FFL tread's turn, over the winders.</summary>
        internal static double TreadAngle(Settings s)
        {
            // The winders are the steps left after the straight ones, e.g. 12 − 2 − 2 = 8.
            int middle = s.Count - s.StraightBefore - s.StraightAfter;
            // A curved landing turns by its arc length over the check radius, e.g. 900 / 600 = 1.5
            // rad; a straight landing, or a check of zero or less, turns nothing.
            double landing = s.StraightLanding || s.Check <= 0 ? 0 : LandLength(s) / s.Check;
            // The FFL tread takes its own turn only when it follows the winders directly, with no
            // straight steps after.
            double tread = s.IncludeFFLTread && s.StraightAfter == 0 && s.Check > 0 ? s.FFLGoing / s.Check : 0;
            // A 180° sweep gives (π − 1.5) / 8 ≈ 0.205 rad per winder; with no winders the turn is
            // 0.
            return middle > 0 ? (s.Sweep * Math.PI / 180 - landing - tread) / middle : 0;
        }

        internal static double StringerRadius(Settings s, bool inner)
        {
            double width = inner ? s.SInnerWidth : s.SOuterWidth;
            int position = inner ? s.SInnerPosition : s.SOuterPosition;
            // Position 1 adds half the width to the offset and position 2 subtracts it; any other
            // position uses the offset alone.
            double offset = (inner ? s.SInnerOffset : s.SOuterOffset) + (position == 1 ? width / 2 : position == 2 ? -width / 2 : 0);
            // The offset moves the inner stringer inwards and the outer one outwards, e.g. Inner
            // 300, offset 20, position 1, width 60 gives 300 − 50 = 250.
            return inner ? s.Inner - offset : s.Outer + offset;
        }

        /// <summary>
        /// Outward increases the radius by the offset, otherwise it decreases it, for either rail.
        /// </summary>
        internal static double HandrailRadius(Settings s, bool inner) =>
            inner ? s.Inner + (s.HInnerOutward ? 1 : -1) * s.HInnerOffset : s.Outer + (s.HOuterOutward ? 1 : -1) * s.HOuterOffset;

        internal static void ValidateStringers(Settings s)
        {
            // Mode 1 draws one centre stringer at (Inner + Outer) / 2, so the side stringers are
            // not checked.
            if (s.StringerMode == 1) return;
            // The inner stringer's inner face must stay at a positive radius.
            if (s.SInnerEnabled && StringerRadius(s, true) - s.SInnerWidth / 2 <= 0) throw new ArgumentException("The inner stringer crosses the stair centre.");
            // The inner stringer's outer face must stand short of the outer stringer's inner face.
            if (s.SInnerEnabled && s.SOuterEnabled && StringerRadius(s, true) + s.SInnerWidth / 2 >= StringerRadius(s, false) - s.SOuterWidth / 2)
                throw new ArgumentException("The stringers overlap.");
        }

        internal static void ValidateHandrails(Settings s)
        {
            if (s.HInnerEnabled && HandrailRadius(s, true) <= 0) throw new ArgumentException("The inner handrail crosses the stair centre.");
            if (s.HInnerEnabled && s.HOuterEnabled && HandrailRadius(s, true) >= HandrailRadius(s, false)) throw new ArgumentException("The inner handrail lies outside the outer handrail.");
        }

        /// <summary>The riser faces must stand within the shortest going of the treads, at the inner edge.</summary>
        internal static void ValidateRisers(Settings s, List<Section> layout)
        {
            if (!s.IncludeRisers && !s.IncludeSteelRisers) return;
            // The riser's depth is its setback plus finish depth, plus the steel thickness when
            // steel risers are included.
            double depth = s.RiserSetback + s.RiserFinishDepth + (s.IncludeSteelRisers ? s.RiserSteelThickness : 0);
            // Landings are left out; a straight section's going is its length, a winder's is its
            // arc at the inner radius.
            double going = layout.Where(x => !x.Landing).Min(x => x.Part.Straight ? x.Length : s.Inner * x.Part.Sweep);
            if (depth >= going) throw new ArgumentException("The risers are deeper than the shortest going (" + going.ToString("0.#") + " mm).");
        }

        internal static Polyline Reference(Settings s, Section section, double radius) => Plan.Line(s.CW, section.Part, radius, section.Z);

        /// <summary>
        /// NaN radii fall back to the stair's Inner and Outer edges.
        /// </summary>
        internal static Polyline Outline(Settings s, Section section, double front, double back, double z, double firstRadius, double secondRadius) =>
            Plan.Plain(s.CW, section.Part, double.IsNaN(firstRadius) ? s.Inner : firstRadius, double.IsNaN(secondRadius) ? s.Outer : secondRadius, front, back, z);

        /// <summary>The finish riser face in front of section i (past the last: behind it), from the level below to under the finish of section i.</summary>
        internal static Point3d[] RiserFacePoints(Settings s, List<Section> layout, int i, double offset, double firstRadius, double secondRadius)
        {
            // top equals the level of section i, extrapolated past the last, so the face runs from
            // the level below up to the underside of that section's finish.
            double rise = s.Height / (s.Count + 2), top = layout[0].Z + i * rise;
            return Face(s, layout, i, s.RiserSetback + offset, double.IsNaN(firstRadius) ? s.Inner : firstRadius, double.IsNaN(secondRadius) ? s.Outer : secondRadius, top - rise, top - s.Finish);
        }

        /// <summary>The steel riser face: between the stringers, from under the steel of the section below.</summary>
        internal static Point3d[] SteelRiserPoints(Settings s, List<Section> layout, int i, double offset)
        {
            double rise = s.Height / (s.Count + 2), top = layout[0].Z + i * rise;
            // The first steel riser starts at the floor level; later ones start under the finish
            // and steel of the section below.
            return Face(s, layout, i, s.RiserSetback + offset, SteelRadius(s, true), SteelRadius(s, false), top - rise - (i == 0 ? 0 : s.Finish + s.Steel), top - s.Finish);
        }

        /// <summary>
        /// An index past the layout reuses the last part, and the flag places the face behind it.
        /// </summary>
        static Point3d[] Face(Settings s, List<Section> layout, int i, double behind, double first, double second, double bottom, double top) =>
            Plan.Face(s.CW, layout[Math.Min(i, layout.Count - 1)].Part, i >= layout.Count, behind, first, second, bottom, top);

        /// <summary>
        /// Steel spans between the stringers' facing sides when they are enabled, else to the stair
        /// edges.
        /// </summary>
        static double SteelRadius(Settings s, bool inner) =>
            inner ? (s.SInnerEnabled ? StringerRadius(s, true) + s.SInnerWidth / 2 : s.Inner) : (s.SOuterEnabled ? StringerRadius(s, false) - s.SOuterWidth / 2 : s.Outer);

        /// <summary>Draws the stair about the centre on the plan stair's layers and writes its record as the plan stair does.</summary>
        static void Emit(Database db, Settings s, Point3d origin)
        {
            // The licence is checked before any geometry is built; a refusal throws here.
            LicenseManager.RequireLicense();
            // NormalizeSettings clamps the fold mode to 0..4 and the bolt count to 0..50 before
            // anything reads them.
            TrayModel.NormalizeSettings(s);
            var entities = new List<Entity>();
            var layers = new List<string>();
            try
            {
                List<Section> layout = Layout(s, origin);
                foreach (Section section in layout)
                {
                    Stairs.StairModel.AddNamedEntity(entities, layers, Reference(s, section, s.Inner), StringTable.GetString1319());
                    Stairs.StairModel.AddNamedEntity(entities, layers, Reference(s, section, s.Outer), StringTable.GetString1320());
                    if (s.StringerMode == 1) Stairs.StairModel.AddNamedEntity(entities, layers, Reference(s, section, (s.Inner + s.Outer) / 2), StringTable.GetString1323());
                    else
                    {
                        if (s.SInnerEnabled) Stairs.StairModel.AddNamedEntity(entities, layers, Reference(s, section, StringerRadius(s, true)), StringTable.GetString1321());
                        if (s.SOuterEnabled) Stairs.StairModel.AddNamedEntity(entities, layers, Reference(s, section, StringerRadius(s, false)), StringTable.GetString1322());
                    }
                    if (s.HInnerEnabled) Stairs.StairModel.AddNamedEntity(entities, layers, Reference(s, section, HandrailRadius(s, true)), StringTable.GetString1326());
                    if (s.HOuterEnabled) Stairs.StairModel.AddNamedEntity(entities, layers, Reference(s, section, HandrailRadius(s, false)), StringTable.GetString1327());
                    // An FFL tread has no back setback.
                    double back = section.FFLTread ? 0 : s.Back;
                    Stairs.StairModel.AddNamedEntity(entities, layers, Outline(s, section, s.Front, back, section.Z, double.NaN, double.NaN), section.Landing ? StringTable.GetString1330() : StringTable.GetString1328());
                    // The steel outline is shifted by SFront and SBack, lies one finish thickness
                    // below the tread and spans the steel radii.
                    if (s.IncludeSteel)
                        Stairs.StairModel.AddNamedEntity(entities, layers, Outline(s, section, s.Front + s.SFront, section.FFLTread ? 0 : s.Back - s.SBack, section.Z - s.Finish, SteelRadius(s, true), SteelRadius(s, false)),
                            (section.Landing ? StringTable.GetString794() : StringTable.GetString793()) + StringTable.GetString1333());
                }
                // last is layout.Count, one past the final section, unless an FFL tread ends the
                // flight; the index past the layout draws the face behind the last section.
                if (s.IncludeRisers)
                    for (int i = 0, last = layout.Count - (s.IncludeFFLTread ? 1 : 0); i <= last; i++)
                    {
                        if (i == 0 && !s.FirstRiser || i == last && !s.LastRiser) continue;
                        Stairs.StairModel.AddNamedEntity(entities, layers, new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(RiserFacePoints(s, layout, i, 0, double.NaN, double.NaN)), true), StringTable.GetString1336());
                    }
                // Structure type 1 adds the landing concrete to the same lists.
                if (s.StructureType == 1) StairConcrete.CreateLandingConcrete(entities, layers, s, origin, layout);
                LiveStairSolids.Add(entities, layers, s.Finish, s.Steel, s.FinishedTreadSolid, s);
                // The record is written with Count + 2 rises and the same rise that Layout uses.
                Plan.Write(db, s, origin, null, entities, layers, false, null, s.Count + 2, s.Height / (s.Count + 2), false);
            }
            catch
            {
                // Only entities not yet added to the database and not already disposed are
                // disposed; the exception then propagates.
                foreach (Entity e in entities) if (e.ObjectId.IsNull && !e.IsDisposed) e.Dispose();
                throw;
            }
        }
    }
}
