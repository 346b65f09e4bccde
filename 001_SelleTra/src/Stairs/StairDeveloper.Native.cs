/*
 * Develops one stair flight into flat 2D regions. Solids samples a path between paired side curves
 * into a chain of Span2 segments, each pairing a plan chord with a developed range. Cleats and
 * Finishes then cut every relevant solid, or an extrusion of a finish outline, with a vertical
 * plane along each span and lay the section out in span-local coordinates, merging overlapping
 * pieces into RegionGroups keyed by target layer. SubtractOverlaps removes one layer's regions
 * from another's. TryDevelopStair explodes what remains into curves, shifts them by eleStep/plStep
 * and appends them to the caller's entity and layer lists.
 */
namespace Stairs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;
    using App.FieldReset;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using SelleTra;
    using UiText;
    using Exception = Autodesk.AutoCAD.Runtime.Exception;

    /// <summary>
    /// Native development of a stair flight: the flight's solids and finish outlines are cut along
    /// the path between its inner and outer side curves and laid out flat as regions.
    /// </summary>
    static class StairDeveloper
    {
        const double ChordTolerance = 0.25;
        /// <summary>
        /// Each span's developed range is widened by this amount at both ends in Subtract, so
        /// sections from neighbouring spans overlap and can be united instead of leaving slivers.
        /// </summary>
        const double JointOverlap = 0.025;
        /// <summary>
        /// ErrorStatus value treated as a soft failure by Section, Boolean and SubtractOverlaps;
        /// any other AutoCAD error is rethrown.
        /// </summary>
        const int UnsupportedOperationStatus = 551;
        internal const string CleatProjection = "NORVARO-CLEAT-PROJECTION";

        static Point3d Flatten(Point3d p) { return new Point3d(p.X, p.Y, 0); }

        /// <summary>
        /// Closed axis-aligned rectangle with zero bulges and widths; the caller owns and disposes
        /// it.
        /// </summary>
        private static Polyline Rect(double x1, double y1, double x2, double y2)
        {
            var p = new Polyline(4);
            var q = new[] { new Point2d(x1, y1), new Point2d(x2, y1), new Point2d(x2, y2), new Point2d(x1, y2) };
            for (var i = 0; i < 4; i++) p.AddVertexAt(i, q[i], 0, 0, 0);
            p.Closed = true;
            return p;
        }

        /// <summary>
        /// Maps an entity's layer to the layer of the RegionGroup its sections go into; null means
        /// the entity is not developed. The cases use when guards because the string table values
        /// are not compile-time constants.
        /// </summary>
        private static string Target(Entity e)
        {
            switch (e.Layer)
            {
                case var _ when e.Layer == StringTable.GetString1547():
                case var _ when e.Layer == StringTable.GetString1548():
                    return StringTable.GetString1553();
                case var _ when e.Layer == StringTable.GetString1549() || e.Layer == StringTable.GetString1550() || e.Layer == StringTable.GetString1551() || e.Layer == StringTable.GetString1552():
                    return StringTable.GetString1554();
                case var _ when e.Layer == StringTable.GetString790():
                    return StringTable.GetString1555();
                case var _ when e.Layer == StringTable.GetString1477():
                    return StringTable.GetString1556();
                case var _ when e.Layer == StringTable.GetString1474():
                    return StringTable.GetString1557();
            }
            return null;
        }

        /// <summary>Build the developed spans of one flight from its inner and outer side curves.</summary>
        private static List<Span2> Solids(Database database, Model output, XElement textOwner, XElement options, List<Entity> parent)
        {
            // When the stair is a straight stair element of flight 1 or 2 under the matching
            // option, it is split into two element copies that are developed separately and
            // joined; otherwise spans come from the side curves of this element alone.
            var result = new List<Span2>();
            if ((string)options.Attribute(StringTable.GetString1103()) == StringTable.GetString824() &&
                FlightCombiner.IsStraightStairElement(textOwner))
            {
                if (Workflow.ReadDouble(textOwner, StringTable.GetString51(), 1) == 1 || Workflow.ReadDouble(textOwner, StringTable.GetString51(), 1) == 2)
                {
                    // Both copies are deep copies, so changing their attributes leaves textOwner
                    // untouched; upper also drops four child elements that lower keeps.
                    var lower = new XElement(textOwner);
                    lower.SetAttributeValue(StringTable.GetString51(), 1); lower.SetAttributeValue(StringTable.GetString1004(), false);
                    if (lower.Element(StringTable.GetString878()) != null) lower.Element(StringTable.GetString878()).SetAttributeValue(StringTable.GetString1004(), false);
                    var upper = new XElement(lower);
                    upper.SetAttributeValue(StringTable.GetString51(), 2);
                    new[] { StringTable.GetString1015(), StringTable.GetString1105(), StringTable.GetString1106(), StringTable.GetString1017() }.ToList().ForEach(p =>
                    {
                        if (upper.Element(p) != null) upper.Element(p).Remove();
                    });
                    using (var ll = StraightStair.ReadModel(database, lower, options))
                    using (var ul = StraightStair.ReadModel(database, upper, options))
                    {
                        var lra = Solids(database, ll, lower, options, parent);
                        var ura = Solids(database, ul, upper, options, parent);
                        // The upper flight's spans are shifted to the end of the combined plan.
                        var offset = output.Plan.Length - ul.Plan.Length;
                        if (lra.Count > 0 && ura.Count > 0 && offset > ll.Plan.Length + 0.001)
                            lra.Add(new Span2
                            {
                                StartPoint = lra.Last().EndPoint,
                                EndPoint = ura[0].StartPoint,
                                Start = ll.Plan.Length,
                                End = offset
                            });
                        // The upper spans keep their plan points and only move in developed
                        // position.
                        foreach (var segment in ura)
                        {
                            segment.Start += offset;
                            segment.End += offset;
                            lra.Add(segment);
                        }
                        return lra;
                    }
                }
            }
            var spiral = (string)options.Attribute(StringTable.GetString1103()) == StringTable.GetString824();
            // Only in the spiral case does the layer suffix carry the flight number.
            var suffix = !spiral ? StringTable.GetString8() : StringTable.GetString1558() + ((int)Workflow.ReadDouble(textOwner, StringTable.GetString51(), 1)).ToString(CultureInfo.InvariantCulture);
            // Sorting by start Z pairs the i-th start curve with the i-th end curve, step by step
            // from the bottom up.
            Func<string, List<Curve>> sideCurves = side => parent.OfType<Curve>()
                .Where(c => c.Layer == StringTable.GetString3123() + side + suffix)
                .OrderBy(c => c.StartPoint.Z)
                .ToList();
            var startCurves = sideCurves(StringTable.GetString954());
            var endCurves = sideCurves(StringTable.GetString953());
            var settings = spiral ? StraightStair.ReadSettings(options) : null;
            var flight = (int)Workflow.ReadDouble(textOwner, StringTable.GetString51(), 1);
            // For flights below 3 in the spiral case the steps come from the generated geometry of
            // this flight; otherwise they are the model's steps without the added lower and upper
            // ones.
            var parts = spiral && flight < 3 ? StraightGeometry.Build(settings).Where(p => p.Flight == flight).ToList() : null;
            // Example: 14 steps with 1 added lower and 1 added upper step give begin 1, end2 13
            // and count 12.
            int begin = output.AddedLowerSteps, end2 = output.Steps.Count - output.AddedUpperSteps, count = parts == null ? end2 - begin : parts.Count;
            // Any mismatch between curve pairs and steps yields no spans, which makes
            // TryDevelopStair return false.
            if (startCurves.Count != count || endCurves.Count != count) return result;
            var inner = output.Role.EndsWith(StringTable.GetString954());
            var spine = output.Role.EndsWith(StringTable.GetString1559());
            var options2 = options.Element(StringTable.GetString68());
            var cleatSurface = inner ? StringTable.GetString1422() : StringTable.GetString1413();
            // Developed positions start after the added lower length and advance by each step's
            // Length.
            double start = output.AddedLower;
            for (var i = 0; i < count; i++)
            {
                var curveA = startCurves[i];
                var curveB = endCurves[i];
                // Parts built here get the bullnose Kind, so bullnose is true for every generated
                // part.
                var part = parts != null ? new NorvaRo.Step
                {
                    Length = parts[i].Length,
                    Landing = parts[i].Landing,
                    FFLTread = parts[i].FFLTread,
                    Kind = StringTable.GetCachedString420()
                } : output.Steps[begin + i];
                var la = curveA.GetDistanceAtParameter(curveA.EndParam);
                var lb = curveB.GetDistanceAtParameter(curveB.EndParam);
                var bullnose = part.Kind == StringTable.GetCachedString420();
                var end = StringTable.GetString1408() + (part.FFLTread ? StringTable.GetString52() : part.Landing ? StringTable.GetCachedString383() : StringTable.GetString8()) + (bullnose ? StringTable.GetCachedString420() : cleatSurface);
                // Option key is built from a prefix, a tread or landing variant and either the
                // bullnose or the cleat surface name; the result is an offset plus half a width,
                // e.g. defaults 0 and 50 give 25.
                var length = Workflow.ReadDouble(options2, end + StringTable.GetString1421(), 0) + Workflow.ReadDouble(options2, end + StringTable.GetString177(), 50) / 2;
                var vestibule = inner ? Math.Max(0, Workflow.ReadDouble(options2, StringTable.GetString283(), 0) + Workflow.ReadDouble(options2, StringTable.GetString281(), 10) / 2)
                    : Math.Max(0, -Workflow.ReadDouble(options2, StringTable.GetString291(), 0) + Workflow.ReadDouble(options2, StringTable.GetString289(), 10) / 2);
                // Depth is the distance of the path from the chosen side curve, never below 10.
                var depth = Math.Max(10, length + vestibule);
                // Maps u in [0,1] to the point at the same fraction of both curves' lengths, then
                // interpolates between them. Spine paths take the midpoint; otherwise ratio is
                // depth over gap, with gap at least 1 and ratio at most .48. Example: depth 60 and
                // gap 300 give ratio .2, i.e. 60 from curve A when inner and 60 from curve B
                // otherwise.
                var at = new Func<double, Point3d>(u =>
                {
                    var pa = Flatten(curveA.GetPointAtDist(la * u)); var pb = Flatten(curveB.GetPointAtDist(lb * u));
                    var gap = (pb - pa).Length; var ratio = spine ? .5 : Math.Min(.48, depth / Math.Max(1, gap));
                    return pa + (pb - pa) * (inner | spine ? ratio : 1 - ratio);
                });
                // Recursively halves the u interval while the path midpoint lies more than
                // ChordTolerance from the chord midpoint, to at most 12 levels (4096 chords per
                // step). Chords shorter than 1E-3 are dropped, and developed positions are linear
                // in u over the step's Length.
                Action<double, Point3d, double, Point3d, int> sample = null; sample = (u1, p1, u2, p2, depth2) =>
                {
                    var mid = at((u1 + u2) / 2);
                    if (depth2 < 12 && mid.DistanceTo(p1 + (p2 - p1) * .5) > ChordTolerance) { sample(u1, p1, (u1 + u2) / 2, mid, depth2 + 1); sample((u1 + u2) / 2, mid, u2, p2, depth2 + 1); }
                    else if (p1.DistanceTo(p2) >= 1E-3)
                    {
                        var span = new Span2 { StartPoint = p1, EndPoint = p2, Start = start + part.Length * u1, End = start + part.Length * u2 };
                        // Merging needs a shared end point, the same direction within a dot
                        // product of 1 - 1E-10 and the same plan-to-developed length ratio within
                        // 1E-5.
                        if (result.Count > 0 && result.Last().EndPoint.DistanceTo(span.StartPoint) < 1E-3 &&
                            result.Last().Direction.DotProduct(span.Direction) > .9999999999 &&
                            Math.Abs(result.Last().Length / (result.Last().End - result.Last().Start) - span.Length / (span.End - span.Start)) < 1E-5)
                        {
                            // A collinear continuation with the same scale extends the previous span.
                            result.Last().EndPoint = span.EndPoint; result.Last().End = span.End;
                        }
                        else result.Add(span);
                    }
                };
                sample(0, at(0), 1, at(1), 0);
                start += part.Length;
            }
            // Generated parts are clipped to the flight's run range. Spans outside it are trimmed,
            // the first and last are stretched when the run extends past the parts, and developed
            // positions are re-based by subtracting runSpan[0].
            if (parts != null)
            {
                // Clip the spans to the flight's own run range.
                var runSpan = StairCalculator.GetFlightRange(settings, (string)textOwner.Attribute(StringTable.GetCachedString550()), flight);
                var spans = new List<Span2>();
                for (int i = 0; i < result.Count; i++)
                {
                    var resultSpan = result[i];
                    var a2 = Math.Max(resultSpan.Start, runSpan[0] + output.AddedLower);
                    var b2 = Math.Min(resultSpan.End, runSpan[1] + output.AddedLower);
                    if (i == 0 && runSpan[0] < 0) a2 = runSpan[0] + output.AddedLower;
                    if (i == result.Count - 1 && runSpan[1] > parts.Sum(p => p.Length)) b2 = runSpan[1] + output.AddedLower;
                    if (b2 <= a2 + .001) continue;
                    // Factor converts developed distance to plan distance, so trimmed end points
                    // move along the chord in proportion.
                    var factor = resultSpan.Length / (resultSpan.End - resultSpan.Start);
                    spans.Add(new Span2
                    {
                        StartPoint = resultSpan.StartPoint + resultSpan.Direction * ((a2 - resultSpan.Start) * factor),
                        EndPoint = resultSpan.StartPoint + resultSpan.Direction * ((b2 - resultSpan.Start) * factor),
                        Start = a2 - runSpan[0],
                        End = b2 - runSpan[0]
                    });
                }
                return spans;
            }
            return result;
        }

        /// <summary>
        /// XY bounding boxes overlap or come within 0.03 of each other; Z is ignored.
        /// </summary>
        private static bool Overlaps(Extents3d a, Extents3d b) =>
            a.MinPoint.X < b.MaxPoint.X + 0.03 && a.MaxPoint.X > b.MinPoint.X - 0.03 &&
            a.MinPoint.Y < b.MaxPoint.Y + 0.03 && a.MaxPoint.Y > b.MinPoint.Y - 0.03;

        /// <summary>
        /// Projects the four XY corners of the extents onto the span axis in developed coordinates
        /// and onto its normal. True when the projected range meets [a,b] and corners lie on both
        /// sides of the span's line, so the cutting plane crosses the box, each test with a .001
        /// tolerance.
        /// </summary>
        private static bool InSpan(Span2 s, Extents3d e, double a, double b)
        {
            var d2 = s.Direction;
            var normal = d2.CrossProduct(Vector3d.ZAxis);
            double min = double.PositiveInfinity, max = double.NegativeInfinity; double sideMin = min, sideMax = max;
            foreach (var x in new[] { e.MinPoint.X, e.MaxPoint.X })
                foreach (var y in new[] { e.MinPoint.Y, e.MaxPoint.Y })
                {
                    var v = new Point3d(x, y, 0) - s.StartPoint; var along = v.DotProduct(d2) + s.Origin; var side = v.DotProduct(normal);
                    min = Math.Min(min, along); max = Math.Max(max, along); sideMin = Math.Min(sideMin, side); sideMax = Math.Max(sideMax, side);
                }
            return max > a - .001 && min < b + .001 && sideMin <= .001 && sideMax >= -.001;
        }

        /// <summary>
        /// Returns null instead of throwing when the section is unsupported; other errors
        /// propagate.
        /// </summary>
        private static Region Section(Solid3d body, Plane plane)
        {
            try { return body.GetSection(plane); } catch (Exception ex) { if ((int)ex.ErrorStatus != UnsupportedOperationStatus) throw; return null; }
        }

        /// <summary>
        /// Intersects a with b in place; false marks an unsupported operation, after which the
        /// caller skips the section.
        /// </summary>
        private static bool Boolean(Region a, Region b)
        {
            try { a.BooleanOperation(BooleanOperationType.BoolIntersect, b); return true; }
            catch (Exception ex) { if ((int)ex.ErrorStatus != UnsupportedOperationStatus) throw; return false; }
        }

        /// <summary>
        /// Cuts the body once per span and adds each usable section to the group. The depth
        /// argument receives the model's BaseZ, so a section's Y is world Z minus BaseZ.
        /// </summary>
        private static void Subtract(Solid3d body, List<Span2> spans, double depth, RegionGroup group)
        {
            var wide = ((Entity)body).GeometricExtents;
            for (var i = 0; i < spans.Count; i++)
            {
                var s = spans[i]; var start = s.Start - JointOverlap;
                var end = s.End + JointOverlap;
                // The first and last spans reach 150 further out, so parts beyond the ends of the
                // flight are still cut.
                if (i == 0) start -= 150;
                if (i == spans.Count - 1) end += 150;
                if (!InSpan(s, wide, start, end)) continue;
                var d2 = s.Direction; var normal = d2.CrossProduct(Vector3d.ZAxis);
                // The normal is horizontal and perpendicular to the span, so the plane is vertical
                // and contains the span.
                using (var plane = new Plane(s.StartPoint, normal))
                using (var section0 = Section(body, plane))
                {
                    if (section0 == null || section0.IsNull) continue;
                    // Local 2D axes: X=along span, Y=height.
                    section0.TransformBy(Matrix3d.AlignCoordinateSystem(s.StartPoint, d2, Vector3d.ZAxis, normal,
                        new Point3d(s.Origin, -depth, 0), Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis));
                    var e = section0.GeometricExtents;
                    if (e.MaxPoint.X <= start || e.MinPoint.X >= end) continue;
                    // A section sticking out of [start, end] is intersected with a rectangle one
                    // unit taller than it at both ends; if that fails, the section is dropped.
                    if (e.MinPoint.X < start || e.MaxPoint.X > end)
                    {
                        using (var boundary = Rect(start, e.MinPoint.Y - 1, end, e.MaxPoint.Y + 1))
                        using (var span = RailSolidBuilder.RegionOf(boundary))
                            if (!Boolean(section0, span)) continue;
                    }
                    if (section0.IsNull || section0.Area < 1E-4) continue;
                    // Unites the section with the latest overlapping region of the group so one
                    // part stays one region across spans; if the union fails or is empty, the
                    // section is added separately.
                    var outer = group.Regions.LastOrDefault(r => Overlaps(r.GeometricExtents, section0.GeometricExtents));
                    if (outer != null)
                    {
                        using (var union = (Region)outer.Clone())
                        using (var stepSection = (Region)section0.Clone())
                        {
                            try
                            {
                                union.BooleanOperation(BooleanOperationType.BoolUnite, stepSection);
                                // The group owns a clone of the union and disposes the replaced
                                // region; the using blocks dispose the working copies.
                                if (!union.IsNull) { group.Regions[group.Regions.IndexOf(outer)] = (Region)union.Clone(); outer.Dispose(); continue; }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    // Stores a clone because section0 is disposed by its using block.
                    group.Regions.Add((Region)section0.Clone());
                }
            }
        }

        /// <summary>Project a point onto the nearest span and return its developed position and distance.</summary>
        private static Tuple<double, double> Project(List<Span2> spans, Point3d p)
        {
            // Returns the developed position of the nearest point on the closest span and its plan
            // distance; with no spans it returns (0, infinity). Unlike the section layout, the
            // position is scaled linearly over Start..End.
            double best = double.PositiveInfinity, start = 0;
            foreach (var s in spans)
            {
                var d = Flatten(p) - s.StartPoint; var along = Math.Max(0, Math.Min(s.Length, d.DotProduct(s.Direction)));
                var error = (d - s.Direction * along).Length;
                if (error < best) { best = error; start = s.Start + along * (s.End - s.Start) / s.Length; }
            }
            return Tuple.Create(start, best);
        }

        private static void AddCleats(Polyline foot, Extents3d e, List<Span2> spans, double baseZ, RegionGroup group)
        {
            // Parts whose extents centre lies more than 150 from the path get no cleat.
            if (Project(spans, e.MinPoint + (e.MaxPoint - e.MinPoint) / 2).Item2 > 150) return;
            // Samples 25 points at equal parameter steps along the foot outline and keeps their
            // developed positions.
            var xs = Enumerable.Range(0, 25).Select(i => Project(spans, ((Curve)foot).GetPointAtParameter(((Curve)foot).EndParam * i / 24.0)).Item1).ToList();
            if (xs.Max() - xs.Min() < 0.001 || e.MaxPoint.Z - e.MinPoint.Z < 0.001) return;
            // The group is moved to another layer, and a rectangle spanning the sampled positions
            // and the body's height above baseZ is added.
            group.Layer = StringTable.GetString1560();
            using (var cleat = Rect(xs.Min(), e.MinPoint.Z - baseZ, xs.Max(), e.MaxPoint.Z - baseZ))
                group.Regions.Add(RailSolidBuilder.RegionOf(cleat));
        }

        private static void Cleats(List<Entity> all, List<Span2> spans, Model output, List<RegionGroup> groups)
        {
            // Relies on entity order: the fallback to AddCleats reads the polyline just before the
            // solid.
            for (var i = 0; i < all.Count; i++)
                if (all[i] is Solid3d body)
            {
                var target = Target(all[i]);
                if (target == null) continue;
                var group = new RegionGroup { Layer = target };
                groups.Add(group);
                Subtract(body, spans, output.BaseZ, group);
                // Only used when cutting gave nothing, the target is this layer and the preceding
                // entity is a polyline on the foot layer.
                if (group.Regions.Count == 0 && target == StringTable.GetString1557() && i > 0 && all[i - 1].Layer == StringTable.GetString1473() && all[i - 1] is Polyline foot)
                    AddCleats(foot, body.GeometricExtents, spans, output.BaseZ, group);
            }
        }

        /// <summary>Where a flight has no tread or riser solids, extrude the finish outlines by the
        /// finish thickness (treads) or riser finish depth (risers) and develop them like solids.</summary>
        private static void Finishes(List<Entity> all, List<Span2> spans, Model output, List<RegionGroup> groups)
        {
            // Finish outlines are developed only for the kinds (treads, risers) that have no
            // solids of their own.
            var hasTreads = all.Any(e => e.Layer == StringTable.GetString1547() || e.Layer == StringTable.GetString1548());
            var hasRisers = all.Any(e => e.Layer == StringTable.GetString790());
            foreach (var entity in all)
            {
                var tread = !hasTreads && output.FinishThickness > .001 && (entity.Layer == StringTable.GetString48() || entity.Layer == StringTable.GetCachedString381()) && entity is Polyline;
                var riser = !hasRisers && output.RiserFinishDepth > .001 && entity.Layer == StringTable.GetString55() && entity is Polyline3d;
                if (!tread && !riser) continue;
                // Tread outlines are extruded downward by the finish thickness.
                var extrusion = -Vector3d.ZAxis * output.FinishThickness;
                if (riser)
                {
                    // Extrude horizontally, towards the nearest span's direction.
                    var polyline = (Polyline3d)entity;
                    // A riser is extruded along the horizontal normal of its first segment,
                    // flipped to point with the nearest span and scaled by the riser finish depth.
                    var a = polyline.GetPointAtParameter(polyline.StartParam);
                    var b = polyline.GetPointAtParameter(polyline.StartParam + 1);
                    extrusion = Vector3d.ZAxis.CrossProduct((b - a).GetNormal());
                    var midpoint = a + (b - a) * .5;
                    var feature = spans.OrderBy(s =>
                    {
                        var d = Flatten(midpoint) - s.StartPoint;
                        var along = Math.Max(0d, Math.Min(s.Length, d.DotProduct(s.Direction)));
                        return (d - s.Direction * along).Length;
                    }).First();
                    if (extrusion.DotProduct(feature.Direction) < 0) extrusion = -extrusion;
                    extrusion *= output.RiserFinishDepth;
                }
                var group = new RegionGroup { Layer = tread ? StringTable.GetString1553() : StringTable.GetString1555() };
                groups.Add(group);
                using (var profile = RailSolidBuilder.RegionOf(entity))
                using (var body = new Solid3d())
                {
                    // The temporary solid is developed like a real one and disposed with its
                    // profile.
                    body.CreateExtrudedSolid(profile, extrusion, new SweepOptions());
                    Subtract(body, spans, output.BaseZ, group);
                }
            }
        }

        /// <summary>Cut the regions of the cutter layer out of the overlapping regions of the clipped layer.</summary>
        private static void SubtractOverlaps(List<RegionGroup> groups, string clippedLayer, string cutterLayer)
        {
            // Cutters are collected once, before any clipped region changes.
            var cutters = groups.Where(g => g.Layer == cutterLayer).SelectMany(g => g.Regions).ToList();
            foreach (var clipped in groups.Where(g => g.Layer == clippedLayer))
                for (var i = 0; i < clipped.Regions.Count; i++)
                    foreach (var cutter in cutters)
                    {
                        // Re-read on each cutter so later cutters work on the result of earlier
                        // subtractions.
                        var region = clipped.Regions[i];
                        if (region.IsNull || cutter.IsNull) continue;
                        var re = region.GeometricExtents;
                        var ce = cutter.GeometricExtents;
                        // Extents overlapping by less than .001 in X or Y are skipped.
                        if (Math.Min(re.MaxPoint.X, ce.MaxPoint.X) - Math.Max(re.MinPoint.X, ce.MinPoint.X) < .001) continue;
                        if (Math.Min(re.MaxPoint.Y, ce.MaxPoint.Y) - Math.Max(re.MinPoint.Y, ce.MinPoint.Y) < .001) continue;
                        using (var difference = (Region)region.Clone())
                        using (var tool = (Region)cutter.Clone())
                        {
                            try { difference.BooleanOperation(BooleanOperationType.BoolSubtract, tool); }
                            catch (Exception ex) { if ((int)ex.ErrorStatus != UnsupportedOperationStatus) throw; continue; }
                            if (difference.IsNull)
                            {
                                // The decrement makes the loop's increment revisit this index,
                                // which now holds the next region; break ends the cutters for the
                                // removed region.
                                clipped.Regions.RemoveAt(i--);
                                region.Dispose();
                                break;
                            }
                            clipped.Regions[i] = (Region)difference.Clone();
                            region.Dispose();
                        }
                    }
        }

        /// <summary>
        /// StartPoint and EndPoint are flat plan points; Start and End are developed positions
        /// along the unrolled flight.
        /// </summary>
        private sealed class Span2
        {
            internal Point3d StartPoint, EndPoint; internal double Start, End;
            internal double Length { get { return (EndPoint - StartPoint).Length; } }
            internal Vector3d Direction { get { return (EndPoint - StartPoint).GetNormal(); } }
            /// <summary>
            /// Developed position of StartPoint when the section is laid out at true plan length
            /// centred on Start..End. Example: Start 100, End 300, Length 180 gives Origin 110 and
            /// EndPoint at 290.
            /// </summary>
            internal double Origin { get { return (Start + End - Length) / 2; } }
        }

        /// <summary>
        /// Owns its regions and disposes them all with itself.
        /// </summary>
        private sealed class RegionGroup : IDisposable
        {
            internal string Layer;
            internal readonly List<Region> Regions = new List<Region>();
            public void Dispose() { foreach (var region in Regions) region.Dispose(); }
        }

        /// <summary>
        /// Returns false for manual development, when no spans can be built or when no curves are
        /// produced; otherwise appends curves to all with matching layer names in layers.
        /// </summary>
        internal static bool TryDevelopStair(Database database, Model model, XElement options, double eleStep, double plStep, List<Entity> all, List<string> layers)
        {
            if (ManualDevelopment.Is(options)) return false;
            var source = Workflow.Source(database, model.PlanId);
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var parent = new List<Entity>();
                // Records that fail to resolve, are null or erased, or are not entities are
                // skipped; the rest are opened for read and used only while the transaction is
                // open.
                foreach (var record in source.Element(StringTable.GetString61()).Elements(StringTable.GetString62()))
                {
                    ObjectId objectId;
                    try { objectId = LiveRecords.Resolve(database, record.Value); } catch (Exception) { continue; }
                    if (!objectId.IsNull && !objectId.IsErased && transaction.GetObject(objectId, OpenMode.ForRead) is Entity current) parent.Add(current);
                }
                var spans = Solids(database, model, options, source, parent);
                if (spans.Count == 0) return false;
                var output = new List<RegionGroup>();
                try
                {
                    Cleats(parent, spans, model, output);
                    Finishes(parent, spans, model, output);
                    // Two layer pairs: regions of the first layer lose the parts covered by the
                    // second.
                    SubtractOverlaps(output, StringTable.GetString1555(), StringTable.GetString1553());
                    SubtractOverlaps(output, StringTable.GetString1556(), StringTable.GetString1554());
                    // Entry count, so the result reports whether anything was appended.
                    int added = all.Count;
                    var modelMatrix = Matrix3d.Displacement(new Vector3d(eleStep, plStep, 0));
                    foreach (var r in output)
                        foreach (var region in r.Regions)
                        {
                            // Empty or near-zero-area regions are skipped.
                            if (region.IsNull || region.Area < 1E-4) continue;
                            using (var exploded = new DBObjectCollection())
                            {
                                try
                                {
                                    // Exploding yields the boundary curves, each shifted into
                                    // place and paired with its group's layer.
                                    region.Explode(exploded);
                                    foreach (var child in exploded)
                                        if (child is Entity entity)
                                        {
                                            entity.TransformBy(modelMatrix);
                                            all.Add(entity);
                                            layers.Add(r.Layer);
                                        }
                                }
                                finally
                                {
                                    // Exploded objects that were not appended are disposed here;
                                    // appended ones pass to the caller.
                                    foreach (DBObject child in exploded) if (!(child is Entity) || !all.Contains((Entity)child)) child.Dispose();
                                }
                            }
                        }
                    return all.Count > added;
                }
                finally
                {
                    // Disposes every group's regions whether development succeeded or threw.
                    foreach (var r in output) r.Dispose();
                }
            }
        }
    }
}
