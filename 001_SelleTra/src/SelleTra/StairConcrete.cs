/*
 * Builds a concrete solid that sits under the treads of spiral, landing-type and straight stairs.
 * Each entry method turns its layout into a list of StairSegment records and passes them to
 * BuildConcreteSolids. A record holds the inner and outer reference curves, the tread footprint,
 * the tread height, a landing flag and an optional riser back line. BuildConcreteSolids lofts
 * vertical sections along the unrolled route, so the body is bounded below by the developed
 * underside profile. It then unites per-tread footprint columns and keeps only the part they share
 * with the lofted body. Each finished solid is appended to entities with a matching entry in
 * layers, and temporary geometry is disposed in finally blocks.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NorvaRo;
using TelsaNia;
using UiText;

namespace SelleTra;

/// <summary>Concrete-under-tread solid for spiral, straight and landing calculation outputs.</summary>
public static class StairConcrete
{
    private const string Layer = "JSDLIVE-STAIR-CONCRETE-3D";

    /// <summary>
    /// Holds one tread's geometry and owns its three polylines, so callers must dispose every
    /// segment once the solid is built. RiserBack is set after construction and stays null when no
    /// riser cut applies.
    /// </summary>
    internal sealed class StairSegment : IDisposable
    {
        internal readonly Polyline Inner;
        internal readonly Polyline Outer;
        internal readonly Polyline Footprint;
        internal readonly double Z;
        internal readonly double Length;
        internal readonly bool Landing;
        internal Point3d[] RiserBack;

        internal StairSegment(Polyline inner, Polyline outer, Polyline footprint, double z, bool landing)
        {
            Inner = inner; Outer = outer; Footprint = footprint; Z = z;
            // Length is the mean of the inner and outer curve lengths, e.g. 800 and 1200 give
            // 1000. It is the tread's extent along the unrolled route used for sampling and
            // profiling.
            Landing = landing; Length = (inner.Length + outer.Length) / 2.0;
        }

        public void Dispose()
        {
            Inner.Dispose();
            Outer.Dispose();
            Footprint.Dispose();
        }
    }

    internal static void CreateFlightConcrete(List<Entity> entities, List<string> layers,
        TelsaNia.Settings settings, Point3d center)
    {
        var route = new List<StairSegment>();
        // The height is split into Count + 1 equal rises, and tread i sits (i + 1) rises above the
        // base. For example, a height of 2600 with 12 treads gives a rise of 200, so the first
        // tread is at bottom + 200.
        var rise = settings.Height / (settings.Count + 1.0);
        var bottom = center.Z + settings.Base;
        try
        {
            var layout = StairCommands.Layout(settings, center);
            for (var i = 0; i < layout.Count; i++)
            {
                var z = bottom + (i + 1) * rise;
                route.Add(new StairSegment(
                    StairCommands.ReferenceArc(settings, i, settings.Inner, z, center),
                    StairCommands.ReferenceArc(settings, i, settings.Outer, z, center),
                    StairCommands.Outline(settings, i, 0, 0, z, center, StringTable.GetString47(), double.NaN, double.NaN),
                    z, layout[i].FFLTread));
                // Only treads that pass the riser rules get a riser back line, which later trims
                // their footprint column.
                if (ShouldIncludeRiser(settings.IncludeRisers, settings.FirstRiser,
                    settings.LastRiser, i, layout[i].FFLTread))
                    route[^1].RiserBack = StairCommands.RiserFacePoints(
                        settings, i, center, settings.RiserFinishDepth, double.NaN, double.NaN);
            }
            BuildConcreteSolids(entities, layers, route, bottom, bottom + settings.Height, settings.Finish,
                settings.ConcreteWaist, settings.ConcreteLandingWaist, settings.ConcreteJunctionRadius, false);
        }
        finally { foreach (var step in route) step.Dispose(); }
    }

    internal static void CreateLandingConcrete(List<Entity> entities, List<string> layers,
        LorbeVik.Settings settings, Point3d center, List<LorbeVik.LandingCommands.Section> layout)
    {
        var route = new List<StairSegment>();
        var bottom = center.Z + settings.Base;
        try
        {
            for (var i = 0; i < layout.Count; i++)
            {
                var section = layout[i];
                // Landing sections and FFL treads are both flagged as landings for the underside
                // development.
                route.Add(new StairSegment(
                    LorbeVik.LandingCommands.Reference(settings, section, settings.Inner),
                    LorbeVik.LandingCommands.Reference(settings, section, settings.Outer),
                    LorbeVik.LandingCommands.Outline(settings, section, 0, 0, section.Z, double.NaN, double.NaN),
                    section.Z, section.Landing || section.FFLTread));
                if (ShouldIncludeRiser(settings.IncludeRisers, settings.FirstRiser,
                    settings.LastRiser, i, section.FFLTread))
                    route[^1].RiserBack = LorbeVik.LandingCommands.RiserFacePoints(
                        settings, layout, i, settings.RiserFinishDepth, double.NaN, double.NaN);
            }
            BuildConcreteSolids(entities, layers, route, bottom, bottom + settings.Height, settings.Finish,
                settings.ConcreteWaist, settings.ConcreteLandingWaist, settings.ConcreteJunctionRadius, false);
        }
        finally { foreach (var step in route) step.Dispose(); }
    }

    internal static void CreateStraightConcrete(List<Entity> entities, List<string> layers,
        StraightSettings settings, Point3d center, List<StraightPart> layout)
    {
        var planBase = center.Z + settings.Base;
        // Each flight is built from its own non-landing parts. Flight 2 starts at the landing
        // height, and flight 1 stops there when Kind is non-zero; otherwise it runs to the full
        // height.
        foreach (var part in layout.Where(p => !p.Landing).GroupBy(p => p.Flight))
        {
            var route = new List<StairSegment>();
            var bottom = planBase + (part.Key == 2 ? StraightGeometry.LandingHeight(settings) : 0);
            var top = planBase + (settings.Kind != 0 && part.Key == 1 ? StraightGeometry.LandingHeight(settings) : settings.Height);
            try
            {
                foreach (var flightPart in part)
                {
                    var inner = StraightStair.BuildStringerLine(settings, flightPart, center, true, StringTable.GetString793());
                    var outer = StraightStair.BuildStringerLine(settings, flightPart, center, false, StringTable.GetString793());
                    // The segment Z is the plan base plus the part elevation, while the tread
                    // outline is built at the part elevation alone.
                    route.Add(new StairSegment(inner, outer,
                        StraightStair.BuildTreadPolyline(settings, flightPart, center, 0, 0, flightPart.Elevation),
                        planBase + flightPart.Elevation, flightPart.FFLTread));
                    if (settings.IncludeRisers)
                        route[^1].RiserBack = StraightStair.ComputeRiserCorners(settings, flightPart, center, false, settings.RiserFinishDepth, true);
                }
                // For flight 2 the last argument lowers the first tread's lower cut bound by the
                // finish thickness.
                BuildConcreteSolids(entities, layers, route, bottom, top, settings.Finish,
                    settings.ConcreteWaist, settings.ConcreteLandingWaist,
                    settings.ConcreteJunctionRadius, part.Key == 2);
            }
            finally { foreach (var step in route) step.Dispose(); }
        }

        // A non-zero Kind adds a separate landing slab.
        if (settings.Kind != 0)
        {
            var landingBottom = StraightGeometry.LandingHeight(settings);
            // The slab top lies one finish thickness below landing level, and the slab extends
            // down by the landing waist.
            var slab = planBase + landingBottom - settings.Finish;
            var upper = layout.Last(p => p.Flight == 1 && !p.Landing);
            using var footprint = StraightStair.BuildLandingPolygon(settings, center, landingBottom, false);
            Solid3d? landing = ConcreteSolid(footprint, slab - settings.ConcreteLandingWaist, slab);
            try
            {
                if (settings.IncludeRisers)
                {
                    // Corners pushed back by the riser setback are used as the far edge that must
                    // lie behind the riser line for any cut to happen.
                    var setback = StraightStair.ComputeRiserCorners(settings, upper, center, true, -settings.RiserSetback, true);
                    var landingNormal = StraightStair.ToWorldPoint(settings, center, upper.TangentX, upper.TangentY, 0) - StraightStair.ToWorldPoint(settings, center, 0, 0, 0);
                    // With requireTouchingOverlay the cutter spans only the riser width. It starts
                    // at the higher of one rise below the slab top and 1 below the slab underside.
                    // For example, slab top 1500, waist 200 and rise 180 give max(1299, 1320) =
                    // 1320.
                    TouchRail(landing, footprint,
                        StraightStair.ComputeRiserCorners(settings, upper, center, true, settings.RiserFinishDepth, true),
                        setback, landingNormal,
                        Math.Max(slab - settings.ConcreteLandingWaist - 1, slab - StraightGeometry.Rise(settings)), slab,
                        requireTouchingOverlay: true);
                }
                // Nulling landing after it is added passes ownership to entities, so the finally
                // block disposes it only if an exception came first.
                entities.Add(landing);
                layers.Add(StringTable.GetString1915());
                landing = null;
            }
            finally { landing?.Dispose(); }
        }
    }

    /// <summary>
    /// Returns a closed vertical rectangle from the inner to the outer plan point, between bottom
    /// and top. Stack lofts a series of these.
    /// </summary>
    private static Polyline3d Prism(Point3d inner, Point3d outer, double top, double bottom)
    {
        return new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(new[]
        {
            new Point3d(inner.X, inner.Y, bottom), new Point3d(outer.X, outer.Y, bottom),
            new Point3d(outer.X, outer.Y, top), new Point3d(inner.X, inner.Y, top)
        }), true);
    }

    private static Point3d PointAtLength(Polyline curve, double length)
    {
        // length is a fraction of the curve, clamped to 0..1 before scaling. For example, 0.5 on a
        // 900-long curve gives the point at 450.
        return curve.GetPointAtDist(Math.Max(0, Math.Min(curve.Length, curve.Length * length)));
    }

    private static double Distance(Polyline curve, double parameter)
    {
        return curve.GetDistanceAtParameter(parameter);
    }

    /// <summary>
    /// Adds sample positions on the unrolled route for every vertex and arc subdivision of both
    /// reference curves. Each curve distance is scaled onto the step's averaged Length and offset
    /// by failedLength, the route length before this step.
    /// </summary>
    private static void AddX(StairSegment step, double failedLength,
        SortedSet<double> xs)
    {
        foreach (var curve in new[] { step.Inner, step.Outer })
        {
            var total = curve.Length;
            for (var j = 0; j + 1 < curve.NumberOfVertices; j++)
            {
                var start = Distance(curve, j);
                var end = Distance(curve, j + 1);
                var bulge = Math.Abs(curve.GetBulgeAt(j));
                // Straight segments give only their two end points. Arcs are cut into 4 to 72
                // slices, enough for roughly 120 units of length or 0.065 rad of sweep per slice.
                // For example, a quarter arc (bulge 0.414, sweep 1.571 rad) that is 1000 long
                // gives max(8.3, 24.2) → 25 slices.
                var slices = bulge < 1e-9 ? 1
                    : Math.Max(4, Math.Min(72, (int)Math.Ceiling(Math.Max((end - start) / 120.0, 4 * Math.Atan(bulge) / 0.065))));
                for (var k = 0; k <= slices; k++)
                    xs.Add(failedLength + step.Length * (start + (end - start) * k / slices) / total);
            }
        }
    }

    /// <summary>
    /// Develops the stair into a 2D underside profile whose X runs along the unrolled route and
    /// whose Y is height relative to bottom.
    /// </summary>
    private static List<RailVertex> ProfileVertices(List<StairSegment> steps, double bottom, double top,
        double finish, double waist, double landingWaist, double junctionRadius)
    {
        var developSteps = steps.Select(step => new NorvaRo.Step
        {
            Z = step.Z,
            Length = step.Length,
            Landing = step.Landing
        }).ToList();
        // The first rise is measured from bottom, and later rises are taken from the first two
        // treads. A single tread reuses the first rise.
        var firstRise = steps[0].Z - bottom;
        var rise = steps.Count > 1 ? steps[1].Z - steps[0].Z : firstRise;
        // The offset below each section is the finish plus either the landing waist or one rise
        // plus the waist measured square to the slope. For example, slope 0.75 turns a waist of
        // 150 into 150 × 1.25 = 187.5 vertically.
        return JunctionRadii.Round(Develop.RailProfile(Workflow.OffsetSections(
            Develop.BuildDevelopment(developSteps, firstRise, Math.Max(0, top - steps[^1].Z), 1).Sections,
            (wasLanding, slope) => -finish - (wasLanding ? landingWaist : rise + waist * Math.Sqrt(1 + slope * slope))),
            0, 0, 0), null, StringTable.GetString2905(), junctionRadius);
    }

    /// <summary>
    /// Extrudes a copy of the outline from bottom up by top − bottom, leaving the input untouched.
    /// The caller owns the returned solid, which is disposed here only if extrusion throws.
    /// </summary>
    private static Solid3d ConcreteSolid(Polyline outline, double bottom, double top)
    {
        using var copy = (Polyline)outline.Clone();
        copy.Elevation = bottom;
        using var region = RailSolidBuilder.RegionOf(copy);
        var solid = new Solid3d();
        try
        {
            solid.CreateExtrudedSolid(region, new Vector3d(0, 0, top - bottom), new SweepOptions());
            return solid;
        }
        catch
        {
            solid.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A riser applies only when risers are enabled, the first tread has firstRiser set, and FFL
    /// treads have lastRiser set. For example, index 0 with firstRiser false gives false.
    /// </summary>
    internal static bool ShouldIncludeRiser(bool includeRisers, bool firstRiser, bool lastRiser, int index, bool fflTread)
    {
        return includeRisers && (index > 0 || firstRiser) && (!fflTread || lastRiser);
    }

    /// <summary>Cuts the concrete back behind the riser face given by the sealing points.</summary>
    private static void TouchRail(Solid3d concrete, Polyline footprint,
        Point3d[] adjacentSealing, Point3d[] failedSealing, Vector3d outward,
        double bottom, double top, bool requireTouchingOverlay)
    {
        // The riser line a→b is flattened to plan. across is its perpendicular, turned to point
        // along outward, and y0 and y1 are the signed offsets of the other sealing points from
        // that line.
        if (adjacentSealing == null || top - bottom <= 0.001) return;
        var a = new Point3d(adjacentSealing[0].X, adjacentSealing[0].Y, 0);
        var b = new Point3d(adjacentSealing[1].X, adjacentSealing[1].Y, 0);
        var normal = (b - a).GetNormal();
        var across = Vector3d.ZAxis.CrossProduct(normal);
        if (across.DotProduct(outward) < 0) across = -across;
        var y0 = (failedSealing[0] - a).DotProduct(across);
        var y1 = (failedSealing[1] - a).DotProduct(across);
        var touch = Math.Min(y0, y1);
        // If neither point lies behind the riser line by more than 0.001, nothing needs cutting.
        if (touch >= -0.001) return;
        var x0 = 0.0;
        var x1 = (b - a).Length;
        // Without requireTouchingOverlay, the cut along the riser is widened to cover the
        // footprint's bounding box plus 1 on each side.
        if (!requireTouchingOverlay)
        {
            var ex = footprint.GeometricExtents;
            foreach (var x in new[] { ex.MinPoint.X, ex.MaxPoint.X })
                foreach (var y in new[] { ex.MinPoint.Y, ex.MaxPoint.Y })
                {
                    var v = new Point3d(x, y, 0) - a;
                    x0 = Math.Min(x0, v.DotProduct(normal));
                    x1 = Math.Max(x1, v.DotProduct(normal));
                }
            x0 -= 1;
            x1 += 1;
        }
        // The zone runs from the riser line back to 2 beyond the deepest point behind it. It is
        // extruded 1 above top so the subtraction clears the top face.
        touch -= 2;
        using var zone = new Polyline(4);
        var poly = new[]
        {
            a + normal * x0 + across * touch,
            a + normal * x1 + across * touch,
            a + normal * x1, a + normal * x0
        };
        for (var i = 0; i < poly.Length; i++)
            zone.AddVertexAt(i, new Point2d(poly[i].X, poly[i].Y), 0, 0, 0);
        zone.Closed = true;
        using var cutter = ConcreteSolid(zone, bottom, top + 1);
        // A cutter that misses the concrete is treated as an error rather than silently ignored.
        if (!concrete.CheckInterference(cutter)) throw new ArgumentException(StringTable.GetString2906());
        concrete.BooleanOperation(BooleanOperationType.BoolSubtract, cutter);
    }

    /// <summary>
    /// Lofts the sections in runs split at the cut indices and unites the pieces. Neighbouring runs
    /// share their boundary section, so they meet without a gap. For example, 10 sections with cuts
    /// [4] loft 0..4 and then 4..9.
    /// </summary>
    private static Solid3d Stack(List<Entity> handles, List<int> cuts)
    {
        Solid3d? body = null;
        var first = 0;
        try
        {
            foreach (var cut in cuts.Concat(new[] { handles.Count - 1 }))
            {
                if (cut <= first) continue;
                var s = new Solid3d();
                try
                {
                    var loft = new LoftOptionsBuilder(new LoftOptions())
                    {
                        NoTwist = true, Ruled = false, Closed = false
                    };
                    s.CreateLoftedSolid(handles.GetRange(first, cut - first + 1).ToArray(), [], null, loft.ToLoftOptions());
                    if (body == null) { body = s; s = null; }
                    else body.BooleanOperation(BooleanOperationType.BoolUnite, s);
                }
                finally { s?.Dispose(); }
                first = cut;
            }
            // Fewer than two sections leave no run to loft.
            if (body == null) throw new ArgumentException(StringTable.GetString2907());
            var result = body;
            body = null;
            return result;
        }
        finally { body?.Dispose(); }
    }

    /// <summary>
    /// Makes the concrete for one route. A loft of padded sections from the underside profile up to
    /// roof is intersected with the union of per-tread footprint columns rising from floor to each
    /// tread's structural top.
    /// </summary>
    internal static void BuildConcreteSolids(List<Entity> entities, List<string> layers,
        List<StairSegment> steps, double bottom, double top, double finish,
        double waist, double landingWaist, double junctionRadius, bool firstFlightLanding = false)
    {
        if (steps.Count < 1 || waist <= 0 || landingWaist <= 0 || junctionRadius < 0)
            throw new ArgumentException(StringTable.GetString2908());
        var vertices = ProfileVertices(steps, bottom, top, finish, waist, landingWaist, junctionRadius);
        var distances = new SortedSet<double>();
        var starts = new List<double>();
        var run = 0.0;
        // A junction radius below 0.001 leaves sharp profile kinks. Their interior X positions
        // become loft split points so the loft does not smooth across them.
        var corners = junctionRadius < .001
            ? vertices.Skip(1).Take(vertices.Count - 2).Select(p => p.Point.X).ToArray()
            : [];
        foreach (var step in steps)
        {
            starts.Add(run);
            AddX(step, run, distances);
            run += step.Length;
        }
        // Profile vertices are added as samples too. Arc spans get 17 evenly spaced points so
        // rounded junctions are followed.
        using (var curved = Workflow.Poly(vertices, 0, 0))
            for (var i = 0; i + 1 < curved.NumberOfVertices; i++)
            {
                var a = curved.GetPoint2dAt(i);
                var b = curved.GetPoint2dAt(i + 1);
                if (Math.Abs(curved.GetBulgeAt(i)) < 1e-9) { distances.Add(a.X); distances.Add(b.X); }
                else for (var k = 0; k <= 16; k++)
                        distances.Add(curved.GetPointAtParameter(i + k / 16.0).X);
            }
        if (distances.Count > 1200) throw new ArgumentException(StringTable.GetString2909());
        Solid3d? concrete = null;
        Solid3d? body = null;
        var sections = new List<Entity>();
        var cuts = new List<int>();
        try
        {
            using var profile = Workflow.Profile(vertices);
            // roof is set 300 above top, so the loft's upper face is clear of the footprint
            // columns that are intersected with it.
            var roof = top + 300;
            var index = 0;
            var last = double.NegativeInfinity;
            var firstInner = Point3d.Origin;
            var firstOuter = Point3d.Origin;
            var lastInner = Point3d.Origin;
            var lastOuter = Point3d.Origin;
            var firstZ = 0.0;
            var lastZ = 0.0;
            foreach (var distance in distances)
            {
                // Samples within 0.005 of a corner, but not on it, are dropped, as are samples
                // closer than 0.005 to the previous one. Because samples are sorted, the step
                // index only moves forward.
                var x = Math.Max(0, Math.Min(run, distance));
                var atCorner = corners.Any(c => Math.Abs(c - x) < 1e-7);
                if (!atCorner && corners.Any(c => Math.Abs(c - x) < 0.005)) continue;
                if (x - last < 0.005) continue;
                while (index + 1 < steps.Count && x > starts[index + 1] + 1e-5) index++;
                var step = steps[index];
                var along = (x - starts[index]) / step.Length;
                var inner = PointAtLength(step.Inner, along);
                var outer = PointAtLength(step.Outer, along);
                var width = outer - inner;
                width = new Vector3d(width.X, width.Y, 0);
                if (width.Length < 0.001) throw new ArgumentException(StringTable.GetString2910());
                // Each section is widened on both sides by the larger of 20 and 4% of the tread
                // width. For example, a width of 900 gives 36 and a width of 400 gives 20.
                var pad = width.GetNormal() * Math.Max(20, width.Length * 0.04);
                inner -= pad;
                outer += pad;
                var z = bottom + profile.At(x - profile.Route.Start.X).Y;
                if (sections.Count == 0)
                {
                    firstInner = inner;
                    firstOuter = outer;
                    firstZ = z;
                }
                sections.Add(Prism(inner, outer, roof, z));
                // sections.Count here equals this corner section's index after the start cap is
                // inserted at position 0 below.
                if (atCorner) cuts.Add(sections.Count);
                lastInner = inner;
                lastOuter = outer;
                lastZ = z;
                last = x;
            }
            // End caps pushed 30 out along the mean travel direction make the loft overshoot both
            // ends of the route.
            var startDirection = ReadNormal(steps[0], false);
            var endDirection = ReadNormal(steps[^1], true);
            sections.Insert(0, Prism(firstInner - startDirection * 30, firstOuter - startDirection * 30, roof, firstZ));
            sections.Add(Prism(lastInner + endDirection * 30, lastOuter + endDirection * 30, roof, lastZ));
            concrete = Stack(sections, cuts);
            // floor sits 200 below the lowest profile point, so every footprint column starts
            // under the loft.
            var floor = bottom + vertices.Min(v => v.Point.Y) - 200;
            for (var i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                // A column rises to its tread height less the finish. The riser cut spans from the
                // previous tread's junction (or bottom for the first) up to this one.
                var junction = step.Z - finish;
                var failedJunction = i == 0 ? bottom - (firstFlightLanding ? finish : 0) : steps[i - 1].Z - finish;
                Solid3d? footprint = ConcreteSolid(step.Footprint, floor, junction);
                try
                {
                    if (step.RiserBack != null)
                    {
                        var rail = ReadNormal(step, false);
                        // normal is turned to agree with the start travel direction. Both curve
                        // end points must lie ahead of the riser line; otherwise the error names
                        // the one-based tread number.
                        var normal = Vector3d.ZAxis.CrossProduct(step.RiserBack[1] - step.RiserBack[0]).GetNormal();
                        if (normal.DotProduct(rail) < 0) normal = -normal;
                        if ((step.Inner.EndPoint - step.RiserBack[0]).DotProduct(normal) <= 0.001 ||
                            (step.Outer.EndPoint - step.RiserBack[0]).DotProduct(normal) <= 0.001)
                            throw new ArgumentException(StringTable.GetString2911() + (i + 1) + StringTable.GetString113());
                        TouchRail(footprint, step.Footprint, step.RiserBack, new[] { step.Inner.StartPoint, step.Outer.StartPoint }, rail, failedJunction, junction, false);
                    }
                    if (body == null) { body = footprint; footprint = null; }
                    else body.BooleanOperation(BooleanOperationType.BoolUnite, footprint);
                }
                finally { footprint?.Dispose(); }
            }
            // Intersecting the united columns with the loft leaves a stepped top under the treads
            // and the sloped underside below. Near-zero volume is rejected.
            body!.BooleanOperation(BooleanOperationType.BoolIntersect, concrete);
            if (body.MassProperties.Volume <= 1e-3)
                throw new ArgumentException(StringTable.GetString2912());
            entities.Add(body);
            layers.Add(StringTable.GetString1915());
            body = null;
        }
        finally
        {
            body?.Dispose();
            concrete?.Dispose();
            foreach (var section in sections) section.Dispose();
        }
    }

    /// <summary>
    /// Averages the unit plan tangents of the inner and outer curves at the start, or at the end
    /// when startEnd is true, and returns a horizontal unit direction.
    /// </summary>
    private static Vector3d ReadNormal(StairSegment step, bool startEnd)
    {
        var innerTangent = step.Inner.GetFirstDerivative(startEnd ? step.Inner.EndPoint : step.Inner.StartPoint);
        var outerTangent = step.Outer.GetFirstDerivative(startEnd ? step.Outer.EndPoint : step.Outer.StartPoint);
        var across = innerTangent.GetNormal() + outerTangent.GetNormal();
        return new Vector3d(across.X, across.Y, 0).GetNormal();
    }
}
