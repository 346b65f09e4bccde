/*
 * Builds stair stringer envelope solids, cross-sections and a trim outline in AutoCAD.
 * BuildStringer reads dimensions from settings and gets the external and internal rail profiles.
 * OffsetRail derives two inner boundaries from those rails, and ValidatePlanRadii checks the plan.
 * EnvelopeStations and Subdivide then choose sample stations along the plan. For each of four
 * roles it extrudes a flat outline or lofts sections at those stations, and it can also apply
 * junction cuts. Every created entity goes into a shared entities list with a parallel layers
 * list; entities placed there belong to the caller, and sections left out of it are disposed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using IxteRo;
using NorvaRo;
using Development = IxteRo.Development;
using SelleTra;
using UiText;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Stairs
{
    /// <summary>
    /// Geometry helpers and the envelope builder, all static with no shared mutable state.
    /// </summary>
    internal static class StringerBuilder
    {
        /// <summary>
        /// Tolerance in drawing units for lengths, station spacing, radius margins and the minimum
        /// accepted solid volume.
        /// </summary>
        private const double Tol = 1e-3;
        internal const string EnvelopeLayer = "JSDLIVE-STRINGER-BOX-ENVELOPE";
        private const string Prefix = "JSDLIVE-STRINGER-BOX-";
        /// <summary>
        /// Role names in the order used by the role loop in BuildStringer; index i here must match
        /// index i of the boundary, offset, host and opposite arrays built there.
        /// </summary>
        private static readonly string[] Names = { StringTable.ExternalPlanOffsetRole(), StringTable.InternalPlanOffsetRole(), StringTable.ExternalEdgeMitreRole(), StringTable.InternalEdgeMitreRole() };
        /// <summary>
        /// Envelope generation is off unless the settings flag is present and true.
        /// </summary>
        internal static bool IsEnabled(XElement settings) =>
            SelleTra.Workflow.ReadBool(settings, StringTable.StringerEnvelopeEnabled(), false);

        /// <summary>
        /// One offset piece of a rail: a straight line when Bulge is zero, otherwise an arc using
        /// the usual polyline bulge (tangent of a quarter of the included angle).
        /// </summary>
        private sealed class BulgeSegment
        {
            internal Point2d Start;
            internal Point2d End;
            internal double Bulge;
            internal BulgeSegment(Point2d start, Point2d end, double bulge)
            {
                Start = start;
                End = end;
                Bulge = bulge;
            }
        }

        /// <summary>
        /// Z component of the 2D cross product; zero for parallel vectors, and its sign gives the
        /// turn direction.
        /// </summary>
        private static double Cross(Vector2d first, Vector2d second) => first.X * second.Y - first.Y * second.X;

        /// <summary>
        /// Rotates a vector 90 degrees counterclockwise, so a positive offset distance moves to the
        /// left of the direction of travel.
        /// </summary>
        private static Vector2d Perpendicular(Vector2d vector) => new Vector2d(-vector.Y, vector.X);

        /// <summary>
        /// Linear interpolation or extrapolation along the line through start and end at abscissa
        /// x, which requires X to increase along the segment; for example (0,2)-(10,4) at x=5 gives
        /// (5,3).
        /// </summary>
        private static Point2d InterpolateAt(Point2d start, Point2d end, double x)
        {
            // A vertical or backward segment has no single Y for a given x, so it is rejected.
            if (end.X - start.X <= Tol) throw new ArgumentException(StringTable.DegenerateBoundarySegment());
            return new Point2d(x, start.Y + (end.Y - start.Y) * (x - start.X) / (end.X - start.X));
        }

        /// <summary>
        /// Offsets a profile (X = station, Y = height) by a signed distance and rebuilds a vertex
        /// list over the same X extent. Each segment is shifted on its own, joints are found by
        /// intersection, and the two ends are re-cut to the original first and last X. Example: a
        /// single straight (0,0)-(10,0) offset by 2 becomes (0,2)-(10,2).
        /// </summary>
        internal static List<RailVertex> OffsetRail(List<RailVertex> rail, double distance)
        {
            var subsegments = new List<BulgeSegment>();
            for (var i = 0; i + 1 < rail.Count; i++)
            {
                var start = rail[i].Point;
                var end = rail[i + 1].Point;
                var bulge = rail[i].Bulge;
                var chord = end - start;
                var length = chord.Length;
                // Every segment must advance in X; this also protects InterpolateAt and the
                // monotonic checks below.
                if (length <= Tol || chord.X <= Tol) throw new ArgumentException(StringTable.DegenerateTrimLine());
                var normal = Perpendicular(chord) * (1.0 / length);
                if (Math.Abs(bulge) < 1e-10) subsegments.Add(new BulgeSegment(start + normal * distance, end + normal * distance, 0.0));
                else
                {
                    // Arc center from the chord midpoint: the center lies length*(1-b²)/(4b) along
                    // the left normal, with the side set by the bulge's sign.
                    var center = start + chord * 0.5 + normal * (length * (1.0 - bulge * bulge) / (4.0 * bulge));
                    var radius = (start - center).Length;
                    // A concentric parallel arc keeps the same center and included angle, so the
                    // original bulge stays valid; only the radius changes, shrinking when the
                    // offset moves toward the center.
                    var parallel = radius - Math.Sign(bulge) * distance;
                    if (parallel <= Tol) throw new ArgumentException(StringTable.NegativeMachiningRadius());
                    // Arc endpoints are moved radially to the new radius instead of along the
                    // chord normal.
                    subsegments.Add(new BulgeSegment(center + (start - center) * (parallel / radius), center + (end - center) * (parallel / radius), bulge));
                }
            }
            // The ends are extended or trimmed along straight lines, so the first and last
            // segments must have zero bulge.
            if (subsegments.Count == 0 || subsegments[0].Bulge != 0.0 || subsegments.Last().Bulge != 0.0)
                throw new ArgumentException(StringTable.InvalidTrimEndpointBulge());
            var firstEndpoint = subsegments[0];
            var lastEndpoint = subsegments.Last();
            // The offset ends are put back onto the original rail's first and last X, so offset
            // rails share the same station range as their source.
            var first = InterpolateAt(firstEndpoint.Start, firstEndpoint.End, rail[0].Point.X);
            var last = InterpolateAt(lastEndpoint.Start, lastEndpoint.End, rail.Last().Point.X);
            var result = new List<RailVertex> { new RailVertex { Point = first, Bulge = firstEndpoint.Bulge } };
            for (var i = 1; i < subsegments.Count; i++)
            {
                Point2d corner;
                var earlier = subsegments[i - 1];
                var current = subsegments[i];
                // Segments that still meet (for example tangent arcs, whose offsets stay joined)
                // reuse the shared point.
                if (earlier.End.GetDistanceTo(current.Start) <= Tol) corner = earlier.End;
                else
                {
                    var direction = earlier.End - earlier.Start;
                    var next = current.End - current.Start;
                    var cross = Cross(direction, next);
                    // A gap or overlap can only be closed by intersecting two straight,
                    // non-parallel lines; any arc or near-parallel pair at the joint is rejected,
                    // and the message reports the original vertex's X.
                    if (earlier.Bulge != 0.0 || current.Bulge != 0.0 || Math.Abs(cross) <= 1e-10 * direction.Length * next.Length)
                        throw new ArgumentException(StringTable.TrimProfileCurvature() + rail[i].Point.X.ToString(StringTable.GetString346()) + StringTable.GetCachedString674());
                    // Line intersection: the parameter along the earlier segment is
                    // Cross(current.Start - earlier.Start, next) / Cross(direction, next).
                    corner = earlier.Start + direction * (Cross(current.Start - earlier.Start, next) / cross);
                }
                // Vertices must keep increasing in X; a large inward offset that folds a corner
                // backward is reported here.
                if (corner.X <= result.Last().Point.X + Tol) throw new ArgumentException(StringTable.NonMonotonicTrimProfile() + rail[i].Point.X.ToString(StringTable.GetString346()) + StringTable.GetCachedString674());
                result.Add(new RailVertex { Point = corner, Bulge = current.Bulge });
            }
            // The last end, fixed at the rail's final X, must still lie beyond the last corner.
            if (last.X <= result.Last().Point.X + Tol) throw new ArgumentException(StringTable.TrimFrontCollapsed());
            result.Add(new RailVertex { Point = last });
            return result;
        }

        /// <summary>
        /// Closed polyline running forward along upper, then backward along lower, and closing from
        /// lower's first vertex back to upper's first.
        /// </summary>
        private static Polyline ClosedOutline(List<RailVertex> upper, List<RailVertex> lower)
        {
            var result = SelleTra.Workflow.Poly(upper, 0.0, 0.0);
            // Walking lower in reverse traces each segment backward, so vertex i takes the negated
            // bulge of the segment that starts at i-1; lower[0] gets 0, which keeps the closing
            // segment straight.
            for (var i = lower.Count - 1; i >= 0; i--) result.AddVertexAt(result.NumberOfVertices, lower[i].Point, i > 0 ? -lower[i - 1].Bulge : 0.0, 0.0, 0.0);
            result.Closed = true;
            return result;
        }

        /// <summary>
        /// Entities and layers are parallel lists, so every entity must be added through here to
        /// keep their indexes aligned.
        /// </summary>
        private static void AddEntity(List<Entity> entities, List<string> layers, Entity entity, string layer)
        { entities.Add(entity); layers.Add(layer); }

        /// <summary>
        /// Rejects plans whose curves are too tight for a post of this depth or whose pieces meet
        /// at a kink.
        /// </summary>
        private static void ValidatePlanRadii(Model model, double postDepth)
        {
            var intervals = new SortedSet<double>();
            var position = 0.0;
            foreach (var part in model.Plan.Parts)
            {
                // An arc whose radius is not larger than half the post depth would make the inner
                // offset curve collapse.
                if (part.Curve is Arc arc && arc.Radius <= postDepth / 2.0 + Tol) throw new ArgumentException(StringTable.OffsetRadiusTooSmall());
                if (part.Curve is Polyline polyline)
                {
                    for (var i = 0; i < polyline.NumberOfVertices - 1; i++)
                    {
                        if (Math.Abs(polyline.GetBulgeAt(i)) > 1e-10)
                        {
                            using var segment = polyline.GetArcSegmentAt(i);
                            if (segment.Radius <= postDepth / 2.0 + Tol) throw new ArgumentException(StringTable.OffsetRadiusTooSmall());
                        }
                        if (i > 0)
                        {
                            // Internal polyline vertices become junction candidates, converted to
                            // distance along the whole plan and mirrored when the part is
                            // traversed in reverse.
                            var localDistance = polyline.GetDistanceAtParameter(i);
                            intervals.Add(position + (part.Reverse ? part.Length - localDistance : localDistance));
                        }
                    }
                }
                position += part.Length;
                // Part boundaries are junctions too, except the plan's end.
                if (position < model.Plan.Length - Tol) intervals.Add(position);
            }
            // Junctions too close to either plan end are skipped, so the tangent probes at ±0.0005
            // stay on the plan.
            foreach (var s in intervals.Where(value => value > Tol && value < model.Plan.Length - Tol))
            {
                var before = model.Plan.Tangent(s - 0.0005);
                var after = model.Plan.Tangent(s + 0.0005);
                // Tangents on either side must be almost parallel; a dot product of 0.99985
                // corresponds to about one degree of turn.
                if (before.DotProduct(after) < 0.99985) throw new ArgumentException(StringTable.TangentJunctionRadius() + s.ToString(StringTable.GetString346()) + StringTable.TangentJunctionSuffix());
            }
        }

        /// <summary>
        /// Builds the ascending station list from start to end. Regular stations and every boundary
        /// vertex X are merged, values closer than Tol to the previous break are dropped, and each
        /// interval is refined by Subdivide.
        /// </summary>
        private static List<double> EnvelopeStations(Model model, double postDepth, double start, double end, List<RailVertex>[] boundaries, Development[] profiles)
        {
            var set = new SortedSet<double>(RailSampling.RegularStations(model));
            foreach (var vertices in boundaries) foreach (var vertex in vertices) set.Add(vertex.Point.X);
            var breaks = new List<double> { start };
            // SortedSet gives ascending order, so only values beyond the last kept break (and
            // short of end) are accepted.
            foreach (var value in set) if (value > breaks.Last() + Tol && value < end - Tol) breaks.Add(value);
            breaks.Add(end);
            // Subdivide appends only interval ends, so start is seeded here once.
            var result = new List<double> { start };
            for (var i = 0; i + 1 < breaks.Count; i++) Subdivide(model, postDepth, profiles, breaks[i], breaks[i + 1], result, 0);
            return result;
        }

        /// <summary>
        /// Adaptive refinement of one interval [from, to]. It splits at the midpoint when any of
        /// three tests fails: plan turn, chord error of the two post faces, or error in the linear
        /// profile. Otherwise it appends to. Left halves recurse first, so stations stay sorted.
        /// </summary>
        private static void Subdivide(Model model, double postDepth, Development[] profiles, double from, double to, List<double> stations, int depth)
        {
            var width = to - from;
            // Tangents are probed slightly inside the interval, so a kink at a break point does
            // not count for both neighbours.
            var step = Math.Min(1e-4, width / 100.0);
            var before = model.Plan.Tangent(from + step);
            var after = model.Plan.Tangent(to - step);
            // The interval is split when the plan turns more than 6 degrees inside it.
            var split = before.DotProduct(after) < Math.Cos(6.0 * Math.PI / 180.0);
            // Both faces of the post, at ±half depth from the plan line, must stay within 0.75 of
            // the straight chord at the quarter points; the projection parameter is clamped to the
            // chord.
            foreach (var offset in new[] { -postDepth / 2.0, postDepth / 2.0 })
            {
                Vector3d t, n;
                var start = SelleTra.Workflow.OnPlan(model, from, 0.0, offset, out t, out n);
                var end = SelleTra.Workflow.OnPlan(model, to, 0.0, offset, out t, out n);
                foreach (var test in new[] { .25, .5, .75 })
                {
                    var actual = SelleTra.Workflow.OnPlan(model, from + width * test, 0.0, offset, out t, out n);
                    var chord = end - start;
                    var denominator = chord.DotProduct(chord);
                    var parameter = denominator < 1e-12 ? 0.0 : Math.Max(0.0, Math.Min(1.0, (actual - start).DotProduct(chord) / denominator));
                    if (actual.DistanceTo(start + chord * parameter) > .75) split = true;
                }
            }
            foreach (var development in profiles)
            {
                // Developments are indexed from their own route start, so the plan station is
                // shifted by that start before sampling.
                var offset = development.Route.Start.X;
                var startDeviation = development.At(from - offset).Y;
                var endDeviation = development.At(to - offset).Y;
                foreach (var test in new[] { .25, .5, .75 })
                    if (Math.Abs(development.At(from + width * test - offset).Y - (startDeviation + (endDeviation - startDeviation) * test)) > .25) split = true;
            }
            if (split)
            {
                // Bounds on recursion depth, total station count and interval width stop runaway
                // refinement and report the station where it failed.
                if (depth >= 18 || stations.Count >= 1000 || width < .01) throw new ArgumentException(StringTable.CannotResolveEnvelopeStation() + from.ToString(StringTable.GetString346()) + StringTable.UnresolvedStationSuffix());
                var mid = (from + to) / 2;
                Subdivide(model, postDepth, profiles, from, mid, stations, depth + 1);
                Subdivide(model, postDepth, profiles, mid, to, stations, depth + 1);
            }
            else stations.Add(to);
        }

        /// <summary>
        /// Lofts sections first through last inclusive into one ruled, untwisted, open-ended solid;
        /// the solid is disposed if lofting throws or the volume is near zero.
        /// </summary>
        private static Solid3d LoftRange(List<Entity> sections, int first, int last)
        {
            var solid = new Solid3d();
            try
            {
                solid.CreateLoftedSolid(sections.GetRange(first, last - first + 1).ToArray(), new Entity[0], null, new LoftOptionsBuilder(new LoftOptions()) { Ruled = true, Closed = false, NoTwist = true }.ToLoftOptions());
                if (solid.MassProperties.Volume <= Tol) throw new ArgumentException(StringTable.SolidHasZeroVolume());
                return solid;
            }
            catch { solid.Dispose(); throw; }
        }

        /// <summary>
        /// Lofts long section lists in chunks and unites them into one solid. Role and the station
        /// list are used only in error messages. On failure the partial result is disposed in
        /// finally. On success ownership goes to the caller because result is cleared before
        /// finally runs.
        /// </summary>
        private static Solid3d LoftPiecewise(List<Entity> sections, List<double> stations, int chunk, string role)
        {
            Solid3d result = null;
            try
            {
                // For chunk > 2 the next chunk starts one section before the previous end, so
                // neighbouring chunks overlap by one span. Example with chunk 8 and 20 sections:
                // 0-7, 6-13, 12-19. For chunk 2 the next pair starts at the previous end: 0-1, 1-2
                // and so on.
                for (var i = 0; i < sections.Count - 1; i = chunk > 2 ? Math.Min(i + chunk - 1, sections.Count - 1) - 1 : Math.Min(i + chunk - 1, sections.Count - 1))
                {
                    var end = Math.Min(i + chunk - 1, sections.Count - 1);
                    Solid3d part;
                    try { part = LoftRange(sections, i, end); }
                    catch (System.Exception ex) { throw new ArgumentException(role + StringTable.ExactRoleLoftFailed() + stations[i].ToString(StringTable.GetString346()) + StringTable.GetString714() + stations[end].ToString(StringTable.GetString346()) + StringTable.ErrorDetailSeparator() + ex.Message, ex); }
                    if (result == null) result = part;
                    else
                    {
                        // Once united, the chunk is no longer needed and is disposed, whether or
                        // not the union succeeded.
                        using (part)
                        {
                            try { result.BooleanOperation(BooleanOperationType.BoolUnite, part); }
                            catch (System.Exception ex) { throw new ArgumentException(role + StringTable.RoleUnionFailed() + stations[i].ToString(StringTable.GetString346()) + StringTable.ErrorDetailSeparator() + ex.Message, ex); }
                        }
                    }
                    // Stops after the chunk that reaches the last section.
                    if (end == sections.Count - 1) break;
                }
                if (result == null || result.MassProperties.Volume <= Tol) throw new ArgumentException(role + StringTable.ExactLoftProducedNonPositiveVolume());
                var completed = result; result = null; return completed;
            }
            finally { result?.Dispose(); }
        }

        private static Solid3d LoftSections(List<Entity> sections, List<double> stations, string role)
        {
            // Tries, in order: one loft for up to 48 sections, eight-section chunks, then section
            // pairs. Errors from the first two attempts are dropped, and only the pairwise
            // attempt's error reaches the caller.
            if (sections.Count <= 48) { try { return LoftRange(sections, 0, sections.Count - 1); } catch (Exception) { } catch (ArgumentException) { } }
            if (sections.Count > 2) { try { return LoftPiecewise(sections, stations, 8, role); } catch (ArgumentException) { } }
            return LoftPiecewise(sections, stations, 2, role);
        }

        /// <summary>
        /// Adds the role name to any junction-cut failure so the caller can tell which solid
        /// failed.
        /// </summary>
        private static void ApplyJunctionCuts(Solid3d solid, Model model, XElement settings, string role)
        {
            try { StringerCuts.Solid(solid, model, settings); }
            catch (System.Exception ex) { throw new ArgumentException(role + StringTable.FaceAlignedJunctionCutFailed() + ex.Message, ex); }
        }

        /// <summary>
        /// Builds envelope geometry for one stringer element and adds it to entities and layers.
        /// Four roles are produced: an external band and an internal band, each between a rail and
        /// its offset corner line, and two thinner landing bands between the two corner lines.
        /// </summary>
        internal static void BuildStringer(Model model, XElement stringer, XElement settings, List<Entity> entities, List<string> layers)
        {
            // Legacy junction and machining options are rejected outright, not ignored.
            if (SelleTra.Workflow.ReadBool(settings, StringTable.LegacyRoleJunctions(), false)) throw new ArgumentException(StringTable.LegacyRoleJunctionsRejected());
            if (stringer.Element(StringTable.LegacyMachiningElement()) != null || stringer.Element(StringTable.GetString936()) != null || stringer.Element(StringTable.GetString937()) != null) throw new ArgumentException(StringTable.LogicalSlotsNoLegacyMachining());
            // Post depth defaults to the model width; miter compressions default to 15 and landing
            // trims to 10.
            var post = SelleTra.Workflow.ReadDouble(settings, StringTable.PostDepth(), model.Width);
            var externalCorner = SelleTra.Workflow.ReadDouble(settings, StringTable.ExternalEdgeMiterCompression(), 15);
            var internalCorner = SelleTra.Workflow.ReadDouble(settings, StringTable.InternalEdgeMiterCompression(), 15);
            var externalLanding = SelleTra.Workflow.ReadDouble(settings, StringTable.OutboardLandingTrim(), 10);
            var internalLanding = SelleTra.Workflow.ReadDouble(settings, StringTable.InboardLandingTrim(), 10);
            // Every dimension must be finite and above Tol, and the two landing trims together
            // must be thinner than the post, so each band keeps a positive thickness.
            if (new[] { post, externalCorner, internalCorner, externalLanding, internalLanding }.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value <= Tol) || externalLanding + internalLanding >= post - Tol)
                throw new ArgumentException(StringTable.EnvelopeRequiresPositiveComponents());
            var externalRail = SelleTra.Workflow.Boundary(model, settings, true);
            var internalRail = SelleTra.Workflow.Boundary(model, settings, false);
            // The external rail is offset by a negative distance and the internal one by a
            // positive distance, giving corner lines that lie between the two rails.
            var outsideCorner = OffsetRail(externalRail, -externalCorner);
            var insideCorner = OffsetRail(internalRail, internalCorner);
            var envelopeBoundaries = new[] { externalRail, insideCorner, outsideCorner, outsideCorner };
            var envelopeOppositeBoundaries = new[] { outsideCorner, internalRail, insideCorner, insideCorner };
            // Roles 0 and 1 use the full post depth and are centred on the plan. Roles 2 and 3 are
            // only as thick as their landing trim, shifted by (post - trim)/2 to opposite sides.
            // Example: post 40, trim 10 gives a shift of -15, so the band covers -20 to -10, flush
            // with one face.
            var envelopeNormalOffsets = new[] { post, post, externalLanding, internalLanding };
            var envelopeLocalOffsets = new[] { 0.0, 0.0, -(post - externalLanding) / 2.0, (post - internalLanding) / 2.0 };
            var includeEnvelope = SelleTra.Workflow.ReadBool(settings, StringTable.GetString945(), true);
            var includeExactRoleMachining = SelleTra.Workflow.ReadBool(settings, StringTable.ExactLogicalRoleMachining(), true);
            var includeJunctions = SelleTra.Workflow.ReadBool(settings, StringTable.RoleJunctions(), false) || SelleTra.Workflow.ReadBool(settings, StringTable.IndependentRoleJunctions(), false);
            using (var rail = SelleTra.Workflow.Profile(externalRail))
            using (var outside = SelleTra.Workflow.Profile(outsideCorner))
            using (var inside = SelleTra.Workflow.Profile(insideCorner))
            using (var opposite = SelleTra.Workflow.Profile(internalRail))
            {
                // X of a rail's first and last vertices is the station range the envelope covers;
                // both rails must agree on it.
                var railRideLength = externalRail[0].Point.X;
                var oppositeRideLength = externalRail.Last().Point.X;
                if (Math.Abs(railRideLength - internalRail[0].Point.X) > Tol || Math.Abs(oppositeRideLength - internalRail.Last().Point.X) > Tol) throw new ArgumentException(StringTable.ExternalInternalRailsMustShareWallRideExtent());
                ValidatePlanRadii(model, post);
                var stations = EnvelopeStations(model, post, railRideLength, oppositeRideLength, new[] { externalRail, outsideCorner, insideCorner, internalRail }, new[] { rail, outside, inside, opposite });
                // Ordering is also checked at midpoints between stations, catching crossings that
                // fall between samples.
                var testStations = stations.Concat(stations.Zip(stations.Skip(1), (a, b) => (a + b) / 2.0));
                Func<Development, double, double> deviation = (d, x) => d.At(x - d.Route.Start.X).Y;
                foreach (var x in testStations)
                    if (deviation(rail, x) <= deviation(outside, x) + Tol || deviation(outside, x) <= deviation(inside, x) + Tol || deviation(inside, x) <= deviation(opposite, x) + Tol) throw new ArgumentException(StringTable.EnvelopeBoundariesNotStrictlyOrdered() + x.ToString(StringTable.GetString346()) + StringTable.UnorderedStationSuffix());
                // When RailSolidBuilder.Straight accepts the plan points at all test stations,
                // each role is first tried as a single flat extrusion.
                var useBuilder = RailSolidBuilder.Straight(testStations.OrderBy(x => x).Select(x => model.Plan.At(x)).ToList());
                // Per-role lower and upper boundary developments, matching envelopeBoundaries and
                // envelopeOppositeBoundaries index by index.
                var host = new[] { rail, inside, outside, outside };
                var opposite2 = new[] { outside, opposite, inside, inside };
                for (var role = 0; role < Names.Length; role++)
                {
                    var prefix = StringTable.RolePrefix() + Names[role];
                    // Lofting is the fallback when the envelope is wanted but extrusion cannot be
                    // used; a failed extrusion below also switches it on.
                    var fallback = includeEnvelope && !useBuilder;
                    string extrudeError = null;
                    if (useBuilder && includeEnvelope)
                    {
                        using var centerline = ClosedOutline(envelopeBoundaries[role], envelopeOppositeBoundaries[role]);
                        Vector3d t, n;
                        // The origin is moved back along the tangent by the start station, so an
                        // outline X equal to a plan station lands at that station.
                        var origin = SelleTra.Workflow.OnPlan(model, railRideLength, 0.0, envelopeLocalOffsets[role], out t, out n) - t * railRideLength;
                        // The outline's X maps to the plan tangent and its Y to world Z; the
                        // extrusion runs along tangent × Z by the role's thickness.
                        var plane = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, origin, t, Vector3d.ZAxis, t.CrossProduct(Vector3d.ZAxis));
                        Solid3d e = null;
                        try
                        {
                            e = RailSolidBuilder.ExtrudeFlat(centerline, plane, envelopeNormalOffsets[role]);
                        }
                        catch (Exception ex) { fallback = true; extrudeError = ex.Message; }
                        catch (ArgumentException ex) { fallback = true; extrudeError = ex.Message; }
                        if (e != null)
                        {
                            // The solid is added before junction cutting, so it already belongs to
                            // entities if the cut throws.
                            AddEntity(entities, layers, e, prefix + StringTable.GetString814());
                            if (includeJunctions) ApplyJunctionCuts(e, model, settings, Names[role]);
                        }
                    }
                    if (includeExactRoleMachining || fallback)
                    {
                        var sections = new List<Entity>();
                        try
                        {
                            // Each section is centred halfway between the two boundary heights.
                            // Its height is the difference of those heights, which the ordering
                            // check keeps positive.
                            foreach (var x in stations)
                            {
                                var lowerOffset = deviation(host[role], x);
                                var upperOffset = deviation(opposite2[role], x);
                                Vector3d t, n;
                                var point = SelleTra.Workflow.OnPlan(model, x, (lowerOffset + upperOffset) / 2.0, envelopeLocalOffsets[role], out t, out n);
                                sections.Add(SelleTra.Workflow.Section(point, n, Vector3d.ZAxis, envelopeNormalOffsets[role], lowerOffset - upperOffset, false, 0));
                            }
                            if (fallback)
                            {
                                Solid3d b;
                                try { b = LoftSections(sections, stations, Names[role]); }
                                catch (ArgumentException loftError)
                                {
                                    // A loft that was needed for some reason other than a failed
                                    // extrusion rethrows its own error unchanged.
                                    if (extrudeError == null) throw;
                                    throw new ArgumentException(Names[role] + StringTable.FallbackLoftFailedAfterExtrudeFailure() + extrudeError + StringTable.ExtrudeFailureSeparator() + loftError.Message, loftError);
                                }
                                AddEntity(entities, layers, b, prefix + StringTable.GetString814());
                                if (includeJunctions) ApplyJunctionCuts(b, model, settings, Names[role]);
                            }
                            // Sections are output only when exact role machining is requested;
                            // when they served only to build the loft they are disposed in
                            // finally.
                            if (includeExactRoleMachining) foreach (var section in sections) AddEntity(entities, layers, section, prefix + StringTable.SectionSuffix());
                        }
                        finally
                        {
                            // Entities already handed to the caller are left alone; everything
                            // else built here is released even on error.
                            foreach (var entity in sections)
                                if (!entity.IsDisposed && !entities.Contains(entity))
                                    entity.Dispose();
                        }
                    }
                }
            }
            // The trim outline encloses the area between the two rails across the full station
            // range.
            using (var trim = ClosedOutline(externalRail, internalRail))
            {
                // Junction cuts produce a new profile; otherwise a clone is used, because trim is
                // disposed when the using block ends.
                var outline = includeJunctions ? StringerCuts.Profile(trim, model, settings, 0.0) : (Polyline)trim.Clone();
                // The outline is moved by the stringer element's two offsets read from its
                // settings, each defaulting to 0.
                outline.TransformBy(Matrix3d.Displacement(new Vector3d(SelleTra.Workflow.ReadDouble(stringer, StringTable.GetString65(), 0.0), SelleTra.Workflow.ReadDouble(stringer, StringTable.GetString66(), 0.0), 0.0)));
                AddEntity(entities, layers, outline, StringTable.TrimOutlineLayer());
            }
        }
    }
}
