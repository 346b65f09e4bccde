/*
 * Builds the plan outline of one or two cleats under a flight part's rail and extrudes them.
 * PlaceCleatPair reads one config per cleat and checks that both fit the edge. For each cleat it
 * adjusts the offset with ApplyCleatMode, draws the outline with BuildCleatPolyline, checks with
 * Clears that it stays inside the rail and passes it to Cleats.ExtrudeWithHoles. Straight parts
 * and square winders get a rectangle along the rail's first edge; swept winders get a ring sector
 * about the part's X, Y.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelleTra;
using Licensing;
using UiText;
namespace Stairs
{
    static class CleatBuilder
    {
        /// <summary>
        /// Only the sides 1→2 and 3→0 take a bulge, so a sector passes +tan(θ/4) for its outer arc
        /// and the negated value for the inner arc, which runs the other way; corner Z is dropped
        /// and rz becomes the elevation.
        /// </summary>
        static Polyline SlopedCleat(Point3d[] corners, double rz, double u1 = 0, double u2 = 0)
        {
            var p = new Polyline(4);
            for (int i = 0; i < 4; i++) p.AddVertexAt(i, new Point2d(corners[i].X, corners[i].Y), i == 1 ? u1 : i == 3 ? u2 : 0, 0, 0);
            p.Closed = true;
            p.Elevation = rz;
            return p;
        }

        /// <summary>
        /// The length defaults to 6; when the flag field is set, a second field replaces it,
        /// falling back to that same length if absent.
        /// </summary>
        internal static double ReadBaseLength(object e)
        {
            double v = TrayModel.GetFieldDouble(e, StringTable.GetString141(), 6);
            return TrayModel.GetFieldBool(e, StringTable.GetString148()) ? TrayModel.GetFieldDouble(e, StringTable.GetString149(), v) : v;
        }

        /// <summary>
        /// Side 1 pulls the offset back by the base length; side 2 pushes it out by the summed
        /// field widths, taking the larger of two lengths that both default to 6; any other side
        /// returns config as is. Both results are clamped at zero.
        /// </summary>
        internal static CleatConfig ApplyCleatMode(object e, CleatConfig config, int side)
        {
            if (config.Offset < 0) throw new ArgumentException(StringTable.GetString1639());
            if (side == 1) return OffsetConfig(config, ReadBaseLength(e));
            if (side == 2)
            {
                var shifted = OffsetConfig(config, 0);
                shifted.Offset = Math.Max(0, config.Offset + TrayModel.GetFieldDouble(e, StringTable.GetString117(), 0) + TrayModel.GetFieldDouble(e, StringTable.GetString118(), 0)
                    + Math.Max(TrayModel.GetFieldDouble(e, StringTable.GetString141(), 6), TrayModel.GetFieldDouble(e, StringTable.GetString123(), TrayModel.GetFieldDouble(e, StringTable.GetString141(), 6)))
                    + TrayModel.GetFieldDouble(e, StringTable.GetString142(), 0));
                return shifted;
            }
            return config;
        }

        /// <summary>
        /// Copies every field and shrinks Offset by delta, never below zero: offset 10 with delta 6
        /// gives 4, with delta 15 gives 0.
        /// </summary>
        internal static CleatConfig OffsetConfig(CleatConfig config, double delta)
            => new CleatConfig { Enabled = config.Enabled, Both = config.Both,
                Offset = Math.Max(0, config.Offset - delta), Length = config.Length, Width = config.Width, Thickness = config.Thickness, Drop = config.Drop, Edge = config.Edge, HoleCount = config.HoleCount, HoleDiameter = config.HoleDiameter, HoleEndDistance = config.HoleEndDistance };

        internal static Polyline BuildCleatForSettings(TelsaNia.Settings s, FlightPart flight, Polyline rail, bool clockwise, CleatConfig cfg)
            => BuildCleatPolyline(flight, rail, clockwise, ApplyCleatMode(s, cfg, s.FoldMode), false, s.Steel, s.SquareWinders, s.CW, double.NaN);

        /// <summary>
        /// An explicit overrideOffset at the top overhang is subtracted from the offset, and the
        /// cleat is then laid from the bottom edge instead; that edge must be straight because both
        /// shapes are laid from its two ends.
        /// </summary>
        internal static Polyline BuildCleatPolyline(FlightPart part, Polyline rail, bool clockwise, CleatConfig config,
            bool atTopOverhang, double settingHeight, bool squareWinders, bool cw, double overrideOffset = double.NaN)
        {
            var frame = new CleatFrame { part = part };

            if (config.Offset < 0) throw new ArgumentException(StringTable.GetString1640());
            if (atTopOverhang && !double.IsNaN(overrideOffset))
            {
                atTopOverhang = false;
                config = OffsetConfig(config, overrideOffset);
            }
            if (config.Offset < 0 || config.Drop < 0 || config.Edge < 0 || config.Width <= 0 || config.Length <= 0 || config.Thickness <= 0)
                throw new ArgumentException(StringTable.GetString1641());
            int rear = TreadOutlines.GetRearSetback(rail);
            if (rail.NumberOfVertices < 4 || Math.Abs(rail.GetBulgeAt(atTopOverhang ? rear : 0)) > 1e-9)
                throw new ArgumentException(StringTable.GetString1642());

            if (!squareWinders)
            {
                // The licensed arc builder is tried first; a null result falls through to the
                // geometry below.
                Polyline arc = Licensing.CleatBuilder.BuildArcOffsetPolyline(rail, atTopOverhang, clockwise, config, settingHeight);
                if (arc != null) return arc;
            }

            Point3d start = rail.GetPoint3dAt(atTopOverhang ? TreadOutlines.GetRearSetback(rail) + 1 : 0);
            Point3d end = rail.GetPoint3dAt(atTopOverhang ? TreadOutlines.GetRearSetback(rail) : 1);
            Vector3d along = (end - start).GetNormal();
            // across is the in-plan normal of the edge, flipped toward the rail's opposite vertex
            // so that a positive offset always moves the cleat into the rail.
            Vector3d across = along.CrossProduct(Vector3d.ZAxis);
            if (across.DotProduct(rail.GetPoint3dAt(atTopOverhang ? 0 : TreadOutlines.GetRearSetback(rail) + 1) - start) < 0)
                across = -across;
            frame.Height = rail.Elevation - settingHeight - config.Drop;

            if (frame.part.Straight | squareWinders)
            {
                double edgeLength = start.DistanceTo(end);
                if (config.Edge + config.Width > edgeLength + 0.001) throw new ArgumentException(StringTable.GetString1643());
                // clockwise measures Edge from the end of the edge: on a 900 edge with Edge 50 and
                // Width 40 the corner lies 810 along it instead of 50.
                Point3d corner = start + along * (clockwise ? edgeLength - config.Edge - config.Width : config.Edge) + across * config.Offset;
                return SlopedCleat(new[] { corner, corner + along * config.Width, corner + along * config.Width + across * config.Length, corner + across * config.Length }, frame.Height, 0, 0);
            }

            // For a winder the edge runs radially from the part's centre, so inner and outer are
            // its end radii and the cleat fills the band near..far, set in by Edge from the inner
            // end or, when clockwise, from the outer end.
            var centre = new Point3d(frame.part.X, frame.part.Y, start.Z);
            double inner = centre.DistanceTo(start);
            double outer = centre.DistanceTo(end);
            if (config.Edge + config.Width > outer - inner + 0.001) throw new ArgumentException(StringTable.GetString1644());
            double near = clockwise ? outer - config.Edge - config.Width : inner + config.Edge;
            double far = near + config.Width;
            double direction = cw ? -1 : 1;
            double baseAngle = frame.part.Angle + (atTopOverhang ? direction * frame.part.Sweep : 0);
            double sense = atTopOverhang ? -direction : direction;
            // from is the start point's position along across relative to the centre, plus the
            // offset; from and to must both lie inside the near radius for the arcsine below to be
            // defined.
            double from = (start - centre).DotProduct(across) + config.Offset;
            double to = from + config.Length;
            if (near <= 0 || Math.Abs(from) >= near || Math.Abs(to) >= near) throw new ArgumentException(StringTable.GetString1645());
            double a0 = baseAngle + sense * Math.Asin(from / (from >= 0 ? near : far));
            // a0 turns that position into an angle on the near radius, or on the far radius when
            // from is negative; a1 adds Length as arc length on the mean radius.
            double a1 = a0 + sense * config.Length / ((near + far) / 2);
            Func<double, double, Point3d> at = frame.PointAt;
            return SlopedCleat(new[] { at(near, a0), at(far, a0), at(far, a1), at(near, a1) }, frame.Height, Math.Tan((a1 - a0) / 4), Math.Tan((a0 - a1) / 4));
        }

        // True when the cleat, placed at the rail's elevation, lies within the rail's outline.
        static bool Clears(Polyline rail, Polyline cleat)
        {
            // The copy is raised to the rail's elevation so that both regions share a plane for
            // the subtraction.
            using (var placed = (Polyline)cleat.Clone())
            {
                placed.Elevation = rail.Elevation;
                using (Region area = RailSolidBuilder.RegionOf(placed))
                using (Region outline = RailSolidBuilder.RegionOf(rail))
                {
                    var inside = area.Area;
                    area.BooleanOperation(BooleanOperationType.BoolSubtract, outline);
                    // What is left after subtracting the rail lies outside it; a residue up to
                    // 1e-3 is accepted. For an area of 2000 the limit stays 1e-3, because 2000 ×
                    // 1e-7 is smaller.
                    return area.IsNull || area.Area <= Math.Max(1e-3, inside * 1e-7);
                }
            }
        }

        internal static void PlaceCleats(TelsaNia.Settings s, int index, FlightPart part, Polyline rail, List<Entity> entities, List<string> names)
            => PlaceCleatPair(s, part, rail, part.FFLTread ? StringTable.GetString52() : StringTable.GetString8(), s.FoldMode == 1, s.Steel, s.SquareWinders, s.CW, entities, names);

        internal static void PlaceCleatPair(object settings, FlightPart part, Polyline rail, string prefix, bool atTopOverhang, double settingHeight,
            bool squareWinders, bool cw, List<Entity> entities, List<string> names)
        {
            // Straight parts read the same key for both cleats, so the second cleat is built only
            // when that config sets Both.
            CleatConfig first = CleatConfig.Read(settings, prefix + (part.Straight ? StringTable.GetCachedString420() : StringTable.GetString1422()));
            CleatConfig second = CleatConfig.Read(settings, prefix + (part.Straight ? StringTable.GetCachedString420() : StringTable.GetString1413()));
            bool useFirst = first.Enabled;
            bool useSecond = second.Enabled && (!part.Straight || second.Both);
            if (!useFirst && !useSecond) return;

            Point3d start = rail.GetPoint3dAt(atTopOverhang ? TreadOutlines.GetRearSetback(rail) + 1 : 0);
            Point3d end = rail.GetPoint3dAt(atTopOverhang ? TreadOutlines.GetRearSetback(rail) : 1);
            var centre = new Point3d(part.X, part.Y, start.Z);
            double span = part.Straight | squareWinders ? start.DistanceTo(end) : centre.DistanceTo(end) - centre.DistanceTo(start);
            // The two cleats are set in from opposite ends of one edge, so their edge distances
            // and widths together must fit the span, within 0.001.
            if (useFirst & useSecond && first.Edge + first.Width + second.Edge + second.Width > span + 0.001)
                throw new ArgumentException(StringTable.GetString1646());

            foreach (bool isSecond in new[] { false, true })
            {
                if (isSecond ? !useSecond : !useFirst) continue;
                CleatConfig config = isSecond ? second : first;
                try
                {
                    // isSecond is passed as clockwise, so the second cleat is measured from the
                    // far end of the edge.
                    using (Polyline cleat = BuildCleatPolyline(part, rail, isSecond, ApplyCleatMode(settings, config, atTopOverhang ? 1 : 2), false, settingHeight, squareWinders, cw, double.NaN))
                    {
                        if (!Clears(rail, cleat)) throw new ArgumentException(StringTable.GetString1647());
                        Cleats.ExtrudeWithHoles(cleat, config.Thickness, entities, names, config, rail.Elevation);
                    }
                }
                catch (ArgumentException ex)
                {
                    // The rethrown message gives the cleat, elevation, offset, length and width,
                    // followed by the original message, which is kept as the inner exception.
                    string format = StringTable.GetString346();
                    throw new ArgumentException((isSecond ? StringTable.GetString1413() : StringTable.GetString1422()) + StringTable.GetString1648()
                        + rail.Elevation.ToString(format) + StringTable.GetString1649() + config.Offset.ToString(format)
                        + StringTable.GetString1650() + config.Length.ToString(format) + StringTable.GetString1651()
                        + config.Width.ToString(format) + StringTable.GetString1652() + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Keeps the centre part and the height together so that PointAt can serve as a
        /// two-argument delegate for the sector corners.
        /// </summary>
        private sealed class CleatFrame
        {
            public FlightPart part;
            public double Height;

            internal Point3d PointAt(double radius, double angle)
                => new Point3d(part.X + radius * Math.Cos(angle), part.Y + radius * Math.Sin(angle), Height);
        }
    }
}
