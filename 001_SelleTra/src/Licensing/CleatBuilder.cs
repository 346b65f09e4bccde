/*
 * Builds closed 2D polyline outlines for cleats that sit under one edge of a tread mask, lowered
 * below the mask's elevation, then checks them and hands them to extrusion. AddCleats is the entry
 * point: it reads a start and an end configuration, checks that both fit on the edge, and builds
 * each outline through BuildArcCleatPolyline. That method first tries BuildArcOffsetPolyline when
 * the mask is curved and begins with the given edge, and otherwise falls back to an arc band or a
 * straight rectangle from BuildCleatPolyline. IsFullyCovered must pass before
 * Cleats.ExtrudeWithHoles gets the outline. CommandJournal is a separate stack of normalized
 * command names with a Restored flag.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelleTra;
using System;
using System.Collections.Generic;
using System.Linq;
using UiText;

namespace Licensing {
    static class CleatBuilder {
        /// <summary>
        /// Makes a rectangle Width long along the start→end edge and Length deep in the outward
        /// direction. It is pushed outward past the tread thickness plus the larger of the
        /// clearance and the configured offset. Thickness defaults to 6, and the clearance is
        /// either its own setting (defaulting to the thickness) or the thickness itself.
        /// </summary>
        internal static Polyline BuildCleatPolyline(object settings, Point3d start, Point3d end, Vector3d outward, double elevation, bool fromEnd, CleatConfig config) {
            double thickness = TrayModel.GetFieldDouble(settings, StringTable.GetString141(), 6.0);
            double clearance = TrayModel.GetFieldBool(settings, StringTable.GetString148()) ? TrayModel.GetFieldDouble(settings, StringTable.GetString149(), thickness) : thickness;
            // The cleat has to fit on the edge, with 0.001 of tolerance: Edge + Width may not
            // exceed the edge length.
            if(config.Offset < 0.0 || config.Drop < 0.0 || config.Length <= 0.0 || config.Width <= 0.0 || config.Thickness <= 0.0 || config.Edge < 0.0 || config.Edge + config.Width > (end - start).Length + 0.001)
                throw new ArgumentException(StringTable.GetString4040());
            var direction = (end - start).GetNormal();
            // The first corner is Edge in from the start, or Edge in from the end. For example,
            // with an edge of 100, Edge 10 and Width 20 measured from the end, the corner sits at
            // 70 and the cleat spans 70 to 90.
            var corner = start + (fromEnd ? (end - start).Length - config.Edge - config.Width : config.Edge) * direction + outward * (thickness + Math.Max(clearance, config.Offset));
            var cleat = new Polyline();
            foreach(var point in new[] {corner, corner + direction * config.Width, corner + direction * config.Width + outward * config.Length, corner + outward * config.Length})
                cleat.AddVertexAt(cleat.NumberOfVertices, new Point2d(point.X, point.Y), 0.0, 0.0, 0.0);
            // The outline sits below the mask by the tread thickness plus the configured drop.
            cleat.Elevation = elevation - thickness - config.Drop;
            cleat.Closed = true;
            return cleat;
        }
        /// <summary>
        /// Chooses among three outlines. The first is a band that follows the mask's arc from a
        /// clearance line, built by BuildArcOffsetPolyline, when the mask has an arc and its first
        /// two vertices are the given start and end. The second is a straight rectangle, used when
        /// followArc is false or the mask has no arc. The third is an annular band around the first
        /// arc's center, which may run on along a straight segment that follows the arc.
        /// </summary>
        internal static Polyline BuildArcCleatPolyline(object settings, Polyline mask, Point3d start, Point3d end, Vector3d outward, double elevation,
            bool fromEnd, CleatConfig config, bool followArc) {
            if(Enumerable.Range(0, mask.NumberOfVertices).Any(vertex => Math.Abs(mask.GetBulgeAt(vertex)) > 1e-10)
                && mask.GetPoint3dAt(0).DistanceTo(start) < 0.001
                && mask.GetPoint3dAt(1).DistanceTo(end) < 0.001) {
                var maskThickness = TrayModel.GetFieldDouble(settings, StringTable.GetString141(), 6.0);
                var maskClearance = TrayModel.GetFieldBool(settings, StringTable.GetString148()) ? TrayModel.GetFieldDouble(settings, StringTable.GetString149(), maskThickness) : maskThickness;
                // The offset config from Stairs.CleatBuilder is then pushed further by clearance
                // plus thickness, so the offset is measured from the mask's first edge. A null
                // result falls through to the other shapes.
                var offsetConfig = Stairs.CleatBuilder.OffsetConfig(config, maskClearance);
                offsetConfig.Offset += maskClearance + maskThickness;
                var offsetCleat = BuildArcOffsetPolyline(mask, false, fromEnd, offsetConfig, maskThickness);
                if(offsetCleat != null)
                    return offsetCleat;
            }
            if(!followArc)
                return BuildCleatPolyline(settings, start, end, outward, elevation, fromEnd, config);
            var arcIndex = -1;
            for(var index = 0; index < mask.NumberOfVertices; index++)
                if(Math.Abs(mask.GetBulgeAt(index)) > 1e-10) {
                    arcIndex = index;
                    break;
                }
            if(arcIndex < 0)
                return BuildCleatPolyline(settings, start, end, outward, elevation, fromEnd, config);
            Point2d center;
            using(var arcSegment = mask.GetArcSegment2dAt(arcIndex))
                center = arcSegment.Center;
            // Start and end give the first guess at the radial range. The radii of every arc
            // sharing the first arc's center (within 0.001) override it when there are at least
            // two, and the swap keeps inner ≤ outer.
            var center3d = new Point3d(center.X, center.Y, start.Z);
            var innerRadius = (start - center3d).Length;
            var outerRadius = (end - center3d).Length;
            var radii = new List<double>();
            for(var vertex = 0; vertex < mask.NumberOfVertices; vertex++)
                if(Math.Abs(mask.GetBulgeAt(vertex)) > 1e-10)
                    using(var segment = mask.GetArcSegment2dAt(vertex))
                        if(Math.Abs(segment.Center.X - center.X) < 0.001
                            && Math.Abs(segment.Center.Y - center.Y) < 0.001)
                            radii.Add(segment.Radius);
            if(radii.Count > 1) {
                innerRadius = radii.Min();
                outerRadius = radii.Max();
            }
            if(outerRadius < innerRadius) {
                var swap = innerRadius;
                innerRadius = outerRadius;
                outerRadius = swap;
            }
            // The band is measured radially. With inner 500, outer 800, Edge 20 and Width 100, it
            // runs from 520 to 620, or from 680 to 780 when placed from the end.
            var nearRadius = fromEnd ? outerRadius - config.Edge - config.Width : innerRadius + config.Edge;
            var farRadius = nearRadius + config.Width;
            if(nearRadius < innerRadius - 0.001 || farRadius > outerRadius + 0.001 || nearRadius <= 0.0 || config.Offset < 0.0
                || config.Drop < 0.0 || config.Length <= 0.0 || config.Width <= 0.0 || config.Thickness <= 0.0)
                throw new ArgumentException(StringTable.GetString4041());
            var direction = (end - start).GetNormal();
            var baseAngle = Math.Atan2(direction.Y, direction.X);
            var normal = new Vector3d(-Math.Sin(baseAngle), Math.Cos(baseAngle), 0.0);
            // Side is +1 when outward lies to the left of start→end and −1 otherwise. It sets both
            // which way the normal offset is counted and which way the angles advance.
            var side = outward.DotProduct(normal) >= 0.0 ? 1.0 : -1.0;
            var thickness = TrayModel.GetFieldDouble(settings, StringTable.GetString141(), 6.0);
            var clearance = TrayModel.GetFieldBool(settings, StringTable.GetString148()) ? TrayModel.GetFieldDouble(settings, StringTable.GetString149(), thickness) : thickness;
            // Reach is the signed distance from the center, along the outward normal, of the
            // clearance line that the cleat's start must reach. The arcsine below places the start
            // ray where the near circle (or the far circle when reach is negative) meets that
            // line, and it fails unless |reach| < radius.
            var reach = (start - center3d).DotProduct(normal) * side + thickness + Math.Max(clearance, config.Offset);
            if(Math.Abs(reach) >= nearRadius)
                throw new ArgumentException(StringTable.GetString4042());
            var startAngle = baseAngle + side * Math.Asin(reach /(reach >= 0.0 ? nearRadius : farRadius));
            // Length is measured along the middle radius. Length 150 with radii 520 and 620 (mean
            // 570) sweeps about 0.263 rad.
            var endAngle = startAngle + side * config.Length /((nearRadius + farRadius) / 2.0);
            var cleat = new Polyline();
            var rearSetback = TreadOutlines.GetRearSetback(mask);
            var nextIndex = (arcIndex + 1) % mask.NumberOfVertices;
            // This branch runs only when the segment after the arc is straight and lies before the
            // index that TreadOutlines.GetRearSetback returns for the mask. Then a cleat longer
            // than the remaining arc continues along the tangent instead of following the circle.
            if(nextIndex < rearSetback && Math.Abs(mask.GetBulgeAt(nextIndex)) < 1e-10) {
                var nextPoint = mask.GetPoint3dAt(nextIndex);
                var turnAngle = Math.Atan2(nextPoint.Y - center.Y, nextPoint.X - center.X);
                // Moves the turn angle by whole turns until it lies ahead of startAngle in the
                // side direction, so the arc length below is not negative.
                while(side *(turnAngle - startAngle) < 0.0)
                    turnAngle += side * 2.0 * Math.PI;
                var arcLength = (turnAngle - startAngle) * side *(nearRadius + farRadius) / 2.0;
                if(config.Length > arcLength + 1e-4) {
                    var straightLength = config.Length - arcLength;
                    var tangent = new Vector3d(-side * Math.Sin(turnAngle), side * Math.Cos(turnAngle), 0.0);
                    var innerTurn = new Point2d(center.X + nearRadius * Math.Cos(turnAngle), center.Y + nearRadius * Math.Sin(turnAngle));
                    var outerTurn = new Point2d(center.X + farRadius * Math.Cos(turnAngle), center.Y + farRadius * Math.Sin(turnAngle));
                    // Six vertices: the near and far start corners, the outer turn point, the
                    // outer and inner ends of the straight run, and the inner turn point.
                    var points = new[] {
                        new Point2d(center.X + nearRadius * Math.Cos(startAngle), center.Y + nearRadius * Math.Sin(startAngle)),
                        new Point2d(center.X + farRadius * Math.Cos(startAngle), center.Y + farRadius * Math.Sin(startAngle)),
                        outerTurn, new Point2d(outerTurn.X + tangent.X * straightLength, outerTurn.Y + tangent.Y * straightLength),
                        new Point2d(innerTurn.X + tangent.X * straightLength, innerTurn.Y + tangent.Y * straightLength), innerTurn
                    };
                    for(var i = 0; i < points.Length; i++)
                        cleat.AddVertexAt(i, points[i],
                            i == 1 ? Math.Tan((turnAngle - startAngle) / 4.0)
                                : i == 5 ? Math.Tan((startAngle - turnAngle) / 4.0) : 0.0, 0.0, 0.0);
                    cleat.Closed = true;
                    cleat.Elevation = elevation - thickness - config.Drop;
                    // Stores 3, the outer end of the straight run, through
                    // TreadOutlines.SetRearSetback on the new outline.
                    TreadOutlines.SetRearSetback(cleat, 3);
                    return cleat;
                }
            }
            // Annular sector: radial line, far arc forward, radial line, near arc back.
            var vertexRadii = new[] {nearRadius, farRadius, farRadius, nearRadius};
            var vertexAngles = new[] {startAngle, startAngle, endAngle, endAngle};
            for(var i = 0; i < 4; i++)
                cleat.AddVertexAt(i, new Point2d(center.X + vertexRadii[i] * Math.Cos(vertexAngles[i]), center.Y + vertexRadii[i] * Math.Sin(vertexAngles[i])),
                    i == 1 ? Math.Tan((endAngle - startAngle) / 4.0)
                        : i == 3 ? Math.Tan((startAngle - endAngle) / 4.0) : 0.0, 0.0, 0.0);
            cleat.Closed = true;
            cleat.Elevation = elevation - thickness - config.Drop;
            return cleat;
        }
        /// <summary>
        /// Places a band of the given Width inside the radial range of the mask's first arc. It
        /// starts where the band first reaches Offset from the mask's first edge, or from its edge
        /// at end+1 when reversed, and runs Length along the middle radius. Positions are stations,
        /// meaning arc length on the middle radius. Straight segments next to the arc extend the
        /// stations along its tangents. Returns null when no arc lies between index 1 and the rear
        /// setback index.
        /// </summary>
        internal static Polyline BuildArcOffsetPolyline(Polyline mask, bool reverse, bool fromEnd, CleatConfig config, double thickness) {
            var end = TreadOutlines.GetRearSetback(mask);
            var arc = 1;
            while(arc < end && Math.Abs(mask.GetBulgeAt(arc)) <= 1e-10)
                arc++;
            if(arc >= end)
                return null;
            var minRadius = double.MaxValue;
            var maxRadius = 0.0;
            Point2d center;
            using(var arcSegment = mask.GetArcSegment2dAt(arc))
                center = arcSegment.Center;
            for(var vertex = 0; vertex < mask.NumberOfVertices; vertex++)
                if(Math.Abs(mask.GetBulgeAt(vertex)) > 1e-10)
                    using(var segment = mask.GetArcSegment2dAt(vertex))
                        if(Math.Abs(segment.Center.X - center.X) < 0.001
                            && Math.Abs(segment.Center.Y - center.Y) < 0.001) {
                            minRadius = Math.Min(minRadius, segment.Radius);
                            maxRadius = Math.Max(maxRadius, segment.Radius);
                        }
            if(config.Offset < 0.0 || config.Drop < 0.0 || config.Edge < 0.0 || config.Width <= 0.0
                || config.Length <= 0.0 || config.Thickness <= 0.0
                || config.Edge + config.Width > maxRadius - minRadius + 1e-3)
                throw new ArgumentException(StringTable.GetString4043());
            var near = fromEnd ? maxRadius - config.Edge - config.Width : minRadius + config.Edge;
            var far = near + config.Width;
            var radius = (near + far) / 2.0;
            var origin = new Point3d(center.X, center.Y, mask.Elevation);
            var arcStart = mask.GetPoint3dAt(arc);
            var startAngle = Math.Atan2(arcStart.Y - center.Y, arcStart.X - center.X);
            // Polyline bulge b = tan(θ/4), so the arc's signed sweep is 4·atan(b); its sign gives
            // the travel direction.
            var sweep = 4.0 * Math.Atan(mask.GetBulgeAt(arc));
            double sign = Math.Sign(sweep);
            var length = Math.Abs(sweep) * radius;
            var finish = startAngle + sweep;
            var startTangent = new Vector3d(-sign * Math.Sin(startAngle), sign * Math.Cos(startAngle), 0.0);
            var endTangent = new Vector3d(-sign * Math.Sin(finish), sign * Math.Cos(finish), 0.0);
            // Maps a radius and a station to a point. A station before 0 follows the start
            // tangent, but only if a straight segment precedes the arc (arc > 1). A station past
            // length follows the end tangent only if a segment follows before the rear setback.
            // Otherwise it stays on the circle, so without neighbours the band simply wraps
            // further round.
            Func<double, double, Point3d> pointAt = (offsetRadius, distance) => {
                if(distance < 0.0 && arc > 1)
                    return origin + new Vector3d(Math.Cos(startAngle), Math.Sin(startAngle), 0.0) * offsetRadius + startTangent * distance;
                if(distance > length && arc + 1 < end)
                    return origin + new Vector3d(Math.Cos(finish), Math.Sin(finish), 0.0) * offsetRadius + endTangent * (distance - length);
                var current = startAngle + sign * distance / radius;
                return origin + new Vector3d(Math.Cos(current), Math.Sin(current), 0.0) * offsetRadius;
            };
            var anchor = mask.GetPoint3dAt(reverse ? end + 1 : 0);
            // The normal is perpendicular to the reference edge in the XY plane, flipped to point
            // along the travel direction into the arc. Offsets are distances from the anchor along
            // it.
            var normal = (mask.GetPoint3dAt(reverse ? end : 1) - anchor).GetNormal()
                .CrossProduct(Vector3d.ZAxis);
            if(normal.DotProduct(reverse ? -endTangent : startTangent) < 0.0)
                normal = -normal;
            var station = reverse ? double.MaxValue : double.MinValue;
            // For each band edge the code collects stations where that edge is exactly Offset from
            // the reference edge. These come from the straight run before the arc (shift ≤ 0), the
            // run after it (shift ≥ 0), and the circle itself. The last solves (origin − anchor)·n
            // + r·cos(angle − normalAngle) = Offset for the two angles ±acos from the normal
            // direction.
            foreach(var edgeRadius in new[] {near, far}) {
                var candidates = new List<double>();
                var projection = startTangent.DotProduct(normal);
                if(arc > 1 && Math.Abs(projection) > 1e-10) {
                    var shift = (config.Offset - (pointAt(edgeRadius, 0.0) - anchor).DotProduct(normal)) / projection;
                    if(shift <= 1e-5)
                        candidates.Add(shift);
                }
                projection = endTangent.DotProduct(normal);
                if(arc + 1 < end && Math.Abs(projection) > 1e-10) {
                    var shift = (config.Offset - (pointAt(edgeRadius, length) - anchor).DotProduct(normal)) / projection;
                    if(shift >= -1e-5)
                        candidates.Add(length + shift);
                }
                var cosine = (config.Offset - (origin - anchor).DotProduct(normal)) / edgeRadius;
                if(Math.Abs(cosine) <= 1.0) {
                    var normalAngle = Math.Atan2(normal.Y, normal.X);
                    var spread = Math.Acos(Math.Max(-1.0, Math.Min(1.0, cosine)));
                    foreach(var angle in new[] {normalAngle - spread, normalAngle + spread}) {
                        var offsetAngle = sign *(angle - startAngle);
                        var reference = reverse ? Math.Abs(sweep) : 0.0;
                        // Wraps the angle to within π of the reference (0, or the full sweep when
                        // reversed) before testing whether it lies on the arc.
                        while(offsetAngle - reference > Math.PI)
                            offsetAngle -= 2.0 * Math.PI;
                        while(offsetAngle - reference < -Math.PI)
                            offsetAngle += 2.0 * Math.PI;
                        // A circle solution outside the sweep is dropped on a side that has a
                        // straight neighbour, since the tangent candidates cover that side.
                        if((arc == 1 || offsetAngle >= -1e-8) && (arc + 1 == end || offsetAngle <= Math.Abs(sweep) + 1e-8))
                            candidates.Add(offsetAngle * radius);
                    }
                }
                if(candidates.Count == 0)
                    throw new ArgumentException(StringTable.GetString4044());
                var referenceStation = reverse ? length : 0.0;
                // Each edge takes the candidate nearest the arc's start (or end, when reversed).
                // The station kept is the later of the two edges (earlier when reversed), so both
                // edges clear the offset.
                var nearest = candidates.OrderBy(candidate => Math.Abs(candidate - referenceStation)).First();
                station = reverse ? Math.Min(station, nearest) : Math.Max(station, nearest);
            }
            var stationEnd = station + (reverse ? -config.Length : config.Length);
            var stations = new List<double> {station};
            var breaks = new List<double>();
            if(arc > 1)
                breaks.Add(0.0);
            if(arc + 1 < end)
                breaks.Add(length);
            // Interior vertices are added where the band crosses a join between the arc and a
            // straight run. This keeps each polyline segment either wholly curved or wholly
            // straight.
            foreach(var breakStation in reverse ? breaks.OrderByDescending(value => value) : breaks.OrderBy(value => value))
                if(breakStation > Math.Min(station, stationEnd) + 1e-8 && breakStation < Math.Max(station, stationEnd) - 1e-8)
                    stations.Add(breakStation);
            stations.Add(stationEnd);
            var cleat = new Polyline();
            Action<double, double, double> addVertex = (vertexRadius, vertexStation, vertexBulge) => {
                var point = pointAt(vertexRadius, vertexStation);
                cleat.AddVertexAt(cleat.NumberOfVertices, new Point2d(point.X, point.Y), vertexBulge, 0.0, 0.0);
            };
            // Precedence groups this as (straight before and span below 0) or (straight after and
            // span beyond length). Either case gives a straight segment; otherwise the bulge is
            // that of the span's angle on the middle radius.
            Func<double, double, double> bulgeBetween = (from, to) =>
                arc != 1 && Math.Min(from, to) < -1e-8 || arc + 1 != end
                    && Math.Max(from, to) > length + 1e-8 ? 0.0
                        : Math.Tan(sign * (to - from) / radius / 4.0);
            // Vertex order: the near start, the far edge forward through every station, then the
            // near edge back. Closing returns to the first vertex, and the bulge-0 segments at
            // each end are the radial caps.
            addVertex(near, station, 0.0);
            for(var i = 0; i < stations.Count; i++) {
                var bulge = i + 1 < stations.Count ? bulgeBetween(stations[i], stations[i + 1]) : 0.0;
                addVertex(far, stations[i], bulge);
            }
            var lastOuter = cleat.NumberOfVertices - 1;
            for(var i = stations.Count - 1; i > 0; i--)
                addVertex(near, stations[i], bulgeBetween(stations[i], stations[i - 1]));
            cleat.Closed = true;
            cleat.Elevation = mask.Elevation - thickness - config.Drop;
            // Records the index of the last far-edge vertex through TreadOutlines.SetRearSetback.
            TreadOutlines.SetRearSetback(cleat, lastOuter);
            return cleat;
        }
        internal static bool IsFullyCovered(Polyline mask, Polyline cleat) {
            // The clone is moved to the mask's elevation so both regions are coplanar before
            // subtraction. The cleat is covered when nothing remains, or when the remainder is at
            // most max(0.001, 1e-7 × its area), for example 0.1 for an area of 1,000,000.
            using(Polyline copy = (Polyline)cleat.Clone()) {
                copy.Elevation = mask.Elevation;
                using(Region region = RailSolidBuilder.RegionOf(copy))
                using(Region maskRegion = RailSolidBuilder.RegionOf(mask)) {
                    double area = region.Area;
                    region.BooleanOperation(BooleanOperationType.BoolSubtract, maskRegion);
                    return region.IsNull || region.Area <= Math.Max(0.001, area * 1E-07);
                }
            }
        }
        internal static void AddCleats(object settings, Polyline mask, Point3d start, Point3d end, Vector3d outward, string prefix,
            bool curved, List<Entity> entities, List<string> messages) {
            // Curved edges read separate start and end keys. Straight edges read one shared key
            // for both, and there the end cleat is built only if that config's Both flag is set.
            var startConfig = CleatConfig.Read(settings, prefix + (curved ? StringTable.GetString1422() : StringTable.GetCachedString420()));
            var endConfig = CleatConfig.Read(settings, prefix + (curved ? StringTable.GetString1413() : StringTable.GetCachedString420()));
            var startEnabled = startConfig.Enabled;
            var endEnabled = endConfig.Enabled && (curved || endConfig.Both);
            if(!startEnabled && !endEnabled)
                return;
            // When both ends are on, their edges and widths together must fit on the start→end
            // distance, so the two cleats cannot overlap.
            if(startEnabled && endEnabled && startConfig.Edge + startConfig.Width + endConfig.Edge + endConfig.Width > (end - start).Length + 0.001)
                throw new ArgumentException(StringTable.GetString4045());
            foreach(var fromEnd in new[] {false, true}) {
                if(fromEnd ? !endEnabled : !startEnabled)
                    continue;
                var config = fromEnd ? endConfig : startConfig;
                // Each outline is built at the mask's elevation, must lie inside the mask, and is
                // disposed after extrusion. Any failure throws and stops the remaining end.
                using(var cleat = BuildArcCleatPolyline(settings, mask, start, end, outward, mask.Elevation, fromEnd, config, curved)) {
                    if(!IsFullyCovered(mask, cleat))
                        throw new ArgumentException((fromEnd ? StringTable.GetString1413() : StringTable.GetString1422()) + StringTable.GetString4046()
                            + mask.Elevation.ToString(StringTable.GetString346()) + StringTable.GetString4047());
                    Cleats.ExtrudeWithHoles(cleat, config.Thickness, entities, messages, config, mask.Elevation);
                }
            }
        }
    }
    /// <summary>
    /// Tracks a stack of normalized command names. Record pushes a name, and Rewind pops back to
    /// the last occurrence of a name. Restored is set when a restore-type command ends or is
    /// rewound. It is cleared when a new, non-neutral command starts with an empty stack while
    /// nothing is replaying, or when ResumeRecording succeeds.
    /// </summary>
    internal sealed class CommandJournal {
        internal bool Restored { get; private set; }
        internal static bool IsRestoreCommand(string command) {
            var name = Stairs.CommandNames.Normalize(command);
            return name == StringTable.GetString4048() || name == StringTable.GetString4049() || name == StringTable.GetString4050()
                || name == StringTable.GetString4051() || name == StringTable.GetString4052();
        }
        internal bool Replaying => commands.Exists(IsRestoreCommand);
        internal bool Suppress => Replaying || Restored;
        internal int Depth => commands.Count;
        static bool IsNeutralCommand(string command) {
            var ignored = Stairs.CommandNames.IsIgnoredCommand(command);
            // Compares the name as given against a fixed list. Record passes it already
            // normalized.
            return ignored || command == StringTable.GetString4053() || command == StringTable.GetString4054() || command == StringTable.GetString4055() || command == StringTable.GetString4056() || command == StringTable.GetString4057()
                || command == StringTable.GetString4058() || command == StringTable.GetString4059() || command == StringTable.GetString4060() || command == StringTable.GetString4061() || command == StringTable.GetString4062()
                || command == StringTable.GetString4063() || command == StringTable.GetString4064() || command == StringTable.GetString4065() || command == StringTable.GetString4066() || command == StringTable.GetString4067()
                || command == StringTable.GetString4068() || command == StringTable.GetString2206();
        }
        internal void Record(string command) {
            var name = Stairs.CommandNames.Normalize(command);
            // Only a fresh top-level command that is neither a restore command nor neutral clears
            // Restored. Nested commands, or any command while a restore is on the stack, leave it
            // unchanged.
            if(!Replaying && !IsRestoreCommand(name) && commands.Count == 0 && !IsNeutralCommand(name))
                Restored = false;
            commands.Add(name);
        }
        internal bool Rewind(string command) {
            var name = Stairs.CommandNames.Normalize(command);
            // Rewinds to the latest matching entry, dropping it and everything recorded after it.
            // Restored is set if a restore command was among the dropped entries.
            var index = commands.LastIndexOf(name);
            if(index < 0) {
                // An unmatched name still sets Restored if it is itself a restore command.
                if(IsRestoreCommand(name))
                    Restored = true;
                return IsRestoreCommand(name);
            }
            var restoring = commands.GetRange(index, commands.Count - index).Exists(IsRestoreCommand);
            commands.RemoveRange(index, commands.Count - index);
            if(restoring)
                Restored = true;
            return restoring;
        }
        internal void MarkRestored() {
            Restored = true;
        }
        internal bool ResumeRecording() {
            // Returns false and keeps Restored while a restore command is still on the stack.
            if(Replaying)
                return false;
            Restored = false;
            return true;
        }
        readonly List<string> commands = [];
    }
}
