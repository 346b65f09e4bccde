/*
 * Builds a stair's riser entities and draws 2D previews of it. AddStairEntities2 goes through the
 * riser positions and measures the finish and steel riser lines as offsets across each tread's
 * inner and outer paths. It turns each line into a closed vertical rectangle. Only after every
 * riser exists does it hand the collected shift vectors and cleat specs to the solid and cleat
 * generators. DrawElevation and DrawPlan scale the tread paths into a GDI+ box, and both hand over
 * to an adjusted copy from CreateAdjustedTreads when front build-up applies. GetTreadOutline cuts
 * the stringer offset lines into the closed tread outline used by AddTreadDimensions and the plan
 * preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using SelleTra;
using TelsaNia;
using Exception = System.Exception;

namespace Stairs {
    internal sealed partial class StairModel {
        /// <summary>
        /// Positions run from 0 to Count, and position Count is the riser after the last tread.
        /// That extra position is dropped when the FFL tread is included. shifts and specs are
        /// keyed by the entity they describe, so the post-loop generators can find each riser's
        /// data again after all risers are in items.
        /// </summary>
        void AddStairEntities2(Settings settings, List<Entity> items, List<string> names) {
            var shifts = new Dictionary<Entity, Vector3d>();
            var specs = new Dictionary<Entity, Cleats.CleatSpec>();
            // Example: with Count = 5 and no FFL tread, i goes from 0 to 5. The sixth position
            // reuses tread 4 and measures from its end edge.
            for (int last = settings.IncludeFFLTread ? Count - 1 : Count, i = 0; i <= last; ++i)
                if (HasRiserAt(settings, i)) {
                    // At i == Count there is no tread of that index, so the last tread supplies
                    // the geometry and isEnd picks its rear edge instead of its front.
                    var treadGeometry = treads[Math.Min(i, Count - 1)];
                    var isEnd = i == Count;
                    using (var inner = CreatePolyline(treadGeometry.Inner, 0.0, false))
                    using (var outer = CreatePolyline(treadGeometry.Outer, 0.0, false)) {
                        // Each line is offset from the tread edge by a growing depth. Example:
                        // setback 20 and finish depth 18 put the finish face at 20 and the steel
                        // face at 38. A steel thickness of 6 then puts the back face at 44.
                        var finishLine = GetOffsetEndpoints(inner, outer, isEnd, settings.RiserSetback);
                        var steelLine = GetOffsetEndpoints(inner, outer, isEnd, settings.RiserSetback + settings.RiserFinishDepth);
                        if (settings.IncludeRisers) {
                            var bottom = GetTreadStart(settings, i);
                            // The finish riser stops at the underside of the tread finish, not at
                            // the walking level.
                            var top = GetTreadLevel(settings, i) - settings.Finish;
                            // Both lines are inset the same way, so the finish riser and its back
                            // copy share one length.
                            var cleanedFront = TreadRounding.InsetEndpoints(settings, finishLine);
                            var cleanedBack = TreadRounding.InsetEndpoints(settings, steelLine);
                            var riser = CreateRiserPolyline(cleanedFront[0], cleanedFront[1], bottom, top);
                            AddNamedEntity(items, names, riser, UiText.StringTable.GetString1336());
                            // The shift records how far the front face of the finish riser lies
                            // from its back face. RiserFinishes reads it later, keyed by this
                            // riser entity.
                            shifts.Add(riser, cleanedBack[0] - cleanedFront[0]);
                            if (settings.RiserFinishBoth)
                                AddNamedEntity(items, names, CreateRiserPolyline(cleanedBack[0], cleanedBack[1], bottom, top), UiText.StringTable.GetString1337());
                        }
                        // A steel riser is only made where the tread at this position is not
                        // visible.
                        if (settings.IncludeSteelRisers && !IsTreadVisible(settings, i)) {
                            var span = steelLine[1] - steelLine[0];
                            var startOffset = GetStringerOffset(settings, true);
                            var endOffset = GetStringerOffset(settings, false);
                            // The span is checked against both stringer offsets before the line is
                            // shortened by them. This keeps start and end from crossing over.
                            CheckClearance(span.Length, startOffset, endOffset);
                            var direction = span.GetNormal();
                            var start = steelLine[0] + direction * startOffset;
                            // Start moves forward along the line and end moves back, so the steel
                            // riser runs between the stringers.
                            var end = steelLine[1] - direction * endOffset;
                            var steelBottom = GetRiserBottom(settings, i);
                            var steelTop = GetRiserTop(settings, i);
                            var steelRiser = CreateRiserPolyline(start, end, steelBottom, steelTop);
                            AddNamedEntity(items, names, steelRiser, UiText.StringTable.GetString1338());
                            var backLine = GetOffsetEndpoints(inner, outer, isEnd, settings.RiserSetback + settings.RiserFinishDepth + settings.RiserSteelThickness);
                            // The cleat spec pairs the steel riser's start with the same point
                            // pushed back by one steel thickness. This gives the cleat generator
                            // the face and depth of the plate.
                            specs.Add(steelRiser, Cleats.MakeSpec(start, start + (backLine[0] - steelLine[0]), null, null, false));
                            if (settings.RiserSteelBoth) {
                                // This is the same vector as backLine[0] - steelLine[0] above. It
                                // moves both ends back by one steel thickness to make the second
                                // face.
                                var thickness = GetOffsetEndpoints(inner, outer, isEnd, settings.RiserSetback + settings.RiserFinishDepth + settings.RiserSteelThickness)[0] - steelLine[0];
                                AddNamedEntity(items, names, CreateRiserPolyline(start + thickness, end + thickness, steelBottom, steelTop), UiText.StringTable.GetString1339());
                            }
                        }
                    }
                }
            // Both generators run after the loop because they work on the full items list and look
            // up the per-riser data collected above.
            if (settings.IncludeRisers && settings.FinishedRiserSolid)
                LiveStairSolids.RiserFinishes(items, names, settings.RiserFinishDepth, true, j => shifts[items[j]]);
            if (settings.IncludeSteelRisers)
                Cleats.GenerateCleats(items, names, settings, specs);
        }
        /// <summary>
        /// The corners go start-bottom, end-bottom, end-top, start-top. Only X and Y come from the
        /// points, and Z is replaced by bottom or top, so the rectangle is vertical whatever
        /// elevation the points had.
        /// </summary>
        static Polyline3d CreateRiserPolyline(Point3d start, Point3d end, double bottom, double top)
            => new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(new[] {
                new Point3d(start.X, start.Y, bottom),
                new Point3d(end.X, end.Y, bottom),
                new Point3d(end.X, end.Y, top),
                new Point3d(start.X, start.Y, top) }), true);
        /// <summary>
        /// The walking length of a tread is the mean of its inner and outer path lengths at
        /// elevation 0. Example: inner 250 and outer 290 give 270.
        /// </summary>
        double GetTreadMidLength(Tread tread) {
            using (var inner = CreatePolyline(tread.Inner, 0.0, false))
                using (var outer = CreatePolyline(tread.Outer, 0.0, false))
                    return (inner.Length + outer.Length) / 2.0;
        }
        /// <summary>
        /// Returns how much longer the full paths are than the trimmed ones, on average. A tread
        /// without FullInner counts as 0. Example: full lengths averaging 300 against a mid length
        /// of 270 give 30.
        /// </summary>
        double GetTreadOffset(Tread tread) {
            if (tread.FullInner == null)
                return 0.0;
            using (var inner = CreatePolyline(tread.FullInner, 0.0, false))
                using (var outer = CreatePolyline(tread.FullOuter, 0.0, false))
                    return (inner.Length + outer.Length) / 2.0 - GetTreadMidLength(tread);
        }
        /// <summary>
        /// Landings are left out of the average. If every tread is a landing, the first tread's
        /// depth is used instead, so treads must not be empty.
        /// </summary>
        internal double MeanGoing
            => treads.Where(t => !t.Landing).DefaultIfEmpty(treads[0]).Average(GetTreadDepth);
        /// <summary>
        /// When front build-up applies, the adjusted copy does the drawing. Any failure while
        /// building or drawing it is shown as text in the box instead of being thrown.
        /// </summary>
        internal void DrawElevation(System.Drawing.Graphics graphics, System.Drawing.RectangleF box, Settings settings) {
            if (AddsFrontBuildUp) {
                try {
                    Settings adjusted;
                    CreateAdjustedTreads(settings, out adjusted).DrawElevation(graphics, box, adjusted);
                } catch (Exception ex) {
                    graphics.DrawString(ex.Message, System.Drawing.SystemFonts.DefaultFont, System.Drawing.Brushes.Firebrick, box.Location);
                }
                return;
            }
            // Each tread takes horizontal space in proportion to its mid length. Example: a
            // 400-pixel-wide box and lengths summing to 2000 give 0.2 pixels per unit.
            var lengths = treads.Select(GetTreadMidLength).ToArray();
            var scaleX = box.Width / lengths.Sum();
            // The height is floored at 1 so that a zero stair height cannot divide by zero. toY
            // flips the axis, because screen Y grows downward.
            var scaleY = box.Height / Math.Max(1.0, settings.Height);
            Func<double, float> toY = z => (float)(box.Bottom - z * scaleY);
            // Komp is the running left edge of the current tread in screen units. It advances by
            // each tread's full mid length.
            var Komp = box.Left;
            for (var i = 0; i <= Count; ++i) {
                // With an FFL tread, nothing is drawn at position Count. Otherwise that position
                // draws only its riser and then stops below.
                if (i == Count && settings.IncludeFFLTread)
                    break;
                var level = GetTreadLevel(settings, i);
                if (HasRiserAt(settings, i)) {
                    // The finish riser sits one setback in from the tread's left edge. The steel
                    // riser sits a further finish depth in, matching the offsets in
                    // AddStairEntities2.
                    var riserX = Komp + (float)(settings.RiserSetback * scaleX);
                    if (settings.IncludeRisers)
                        graphics.DrawLine(System.Drawing.Pens.SaddleBrown, riserX, toY(GetTreadStart(settings, i)), riserX, toY(level - settings.Finish));
                    if (settings.IncludeSteelRisers) {
                        riserX += (float)(settings.RiserFinishDepth * scaleX);
                        graphics.DrawLine(System.Drawing.Pens.DarkOrange, riserX, toY(GetRiserBottom(settings, i)), riserX, toY(GetRiserTop(settings, i)));
                    }
                }
                if (i == Count)
                    break;
                // The FFL tread gets the riser depth calculated for the final tread.
                var frontFinish = ComputeRiserDepth(settings, settings.IncludeFFLTread && i == Count - 1);
                // The rear gap takes the riser depth, adds the mean of the two rear corrections,
                // and subtracts the extra length of the full paths. The walking line stops short
                // of the tread end by that gap.
                var rearGap = frontFinish + (treads[i].RearInnerCorrection + treads[i].RearOuterCorrection) / 2.0 - GetTreadOffset(treads[i]);
                var overhangFinish = Komp + (float)(lengths[i] * scaleX);
                // treadEnd is only for drawing. The cursor later moves to overhangFinish, so the
                // next tread starts at the full length.
                var treadEnd = overhangFinish - (float)(rearGap * scaleX);
                var pen = treads[i].Landing ? System.Drawing.Pens.Teal : System.Drawing.Pens.SaddleBrown;
                graphics.DrawLine(pen, Komp, toY(level), treadEnd, toY(level));
                if (settings.FinishBoth)
                    graphics.DrawLine(pen, Komp, toY(level - settings.Finish), treadEnd, toY(level - settings.Finish));
                if (settings.IncludeSteel) {
                    // Steel starts SFront before the tread's left edge. When a structure original
                    // exists, it is also moved by the tread's FrontBuildUp.
                    var steelStart = Komp + (float)(((structureOriginal == null ? 0.0 : treads[i].FrontBuildUp) - settings.SFront) * scaleX);
                    // Without a structure original, steel ends SBack past the drawn tread end.
                    // With one, it is measured from the full length plus the tread offset, minus
                    // Back, except on the FFL tread, and plus SBack.
                    var steelEnd = structureOriginal == null ? treadEnd + (float)(settings.SBack * scaleX) : overhangFinish + (float)((GetTreadOffset(treads[i]) - (settings.IncludeFFLTread && i == Count - 1 ? 0.0 : settings.Back) + settings.SBack) * scaleX);
                    graphics.DrawLine(System.Drawing.Pens.DarkOrange, steelStart, toY(level - settings.Finish), steelEnd, toY(level - settings.Finish));
                    if (settings.SteelBoth)
                        graphics.DrawLine(System.Drawing.Pens.DarkOrange, steelStart, toY(level - settings.Finish - settings.Steel), steelEnd, toY(level - settings.Finish - settings.Steel));
                }
                Komp = overhangFinish;
            }
        }
        /// <summary>
        /// Returns the outline at elevation 0 for the plan preview and drops the four corner
        /// points.
        /// </summary>
        Polyline GetTreadPolyline(Settings settings, int index) {
            Point3d innerStart, outerStart, innerEnd, outerEnd;
            return GetTreadOutline(settings, index, 0.0, out innerStart, out outerStart, out innerEnd, out outerEnd);
        }
        /// <summary>
        /// settings may be null. In that case each tread is drawn from its raw paths, and the
        /// adjusted-model path is skipped.
        /// </summary>
        internal void DrawPlan(System.Drawing.Graphics graphics, System.Drawing.RectangleF box, Settings settings = null) {
            if (settings != null && AddsFrontBuildUp) {
                try {
                    Settings adjusted;
                    CreateAdjustedTreads(settings, out adjusted).DrawPlan(graphics, box, adjusted);
                } catch (Exception ex) {
                    graphics.DrawString(ex.Message, System.Drawing.SystemFonts.DefaultFont, System.Drawing.Brushes.Firebrick, box.Location);
                }
                return;
            }
            var points = new List<Point2d[]>();
            foreach (var tread in treads)
                using (var outline = settings == null ? CreateTreadPolyline(tread, 0.0) : Licensing.TrayModel.IsHoleDropEnabled(settings) && !tread.Landing ? GetTreadPolyline(settings, treads.IndexOf(tread)) : CreateTreadSolid(tread, 0.0, ComputeRiserDepth(settings, settings.IncludeFFLTread && tread == treads.Last()))) {
                    var vertices = new List<Point2d>();
                    // A straight segment adds only its start vertex. A segment with a bulge larger
                    // than 1e-8 is sampled at 24 even parameter steps, so arcs are drawn as
                    // polylines.
                    for (var i = 0; i < outline.NumberOfVertices; ++i)
                        for (int steps = Math.Abs(outline.GetBulgeAt(i)) < 1e-8 ? 1 : 24, j = 0; j < steps; ++j)
                            vertices.Add(ToPoint2d(outline.GetPointAtParameter(i + j / (double)steps)));
                    points.Add(vertices.ToArray());
                }
            var all = points.SelectMany(z => z).ToArray();
            var x0 = all.Min(z => z.X);
            var maxX = all.Max(z => z.X);
            var y0 = all.Min(z => z.Y);
            var maxY = all.Max(z => z.Y);
            // One scale fits both axes, so the plan keeps its proportions. Extents are floored at
            // 1 to avoid dividing by zero.
            var scale = Math.Min(box.Width / Math.Max(1.0, maxX - x0), box.Height / Math.Max(1.0, maxY - y0));
            Func<Point2d, System.Drawing.PointF> toScreen = z => new System.Drawing.PointF((float)(box.Left + (z.X - x0) * scale), (float)(box.Bottom - (z.Y - y0) * scale));
            // points was filled in tread order, so points[i] belongs to treads[i].
            for (var i = 0; i < points.Count; ++i)
                graphics.DrawPolygon(treads[i].Landing ? System.Drawing.Pens.Teal : System.Drawing.Pens.DarkOrange, points[i].Select(toScreen).ToArray());
        }
        /// <summary>
        /// The caller owns and must dispose the returned closed polyline. The four out points
        /// default to the origin, which is what they hold if an exception is thrown before they are
        /// set.
        /// </summary>
        Polyline GetTreadOutline(Settings settings, int index, double elevation, out Point3d innerStart, out Point3d outerStart, out Point3d innerEnd, out Point3d outerEnd) {
            innerStart = outerStart = innerEnd = outerEnd = Point3d.Origin;
            var tread = treads[index];
            // When a structure original exists, the stringer lines come from its tread at the same
            // index. The cut lines in fold mode 4 still come from this model's treads.
            var structureTread = structureOriginal == null ? tread : structureOriginal.treads[index];
            var baseLength = Licensing.TrayModel.ComputeBaseLength(settings);
            var isFinal = settings.IncludeFFLTread && index == Count - 1;
            var front = settings.SFront;
            // The FFL tread has no rear trim. Other treads are trimmed at the rear by the riser
            // depth less SBack.
            var back = isFinal ? 0.0 : ComputeRiserDepth(settings, isFinal) - settings.SBack;
            using (var fullInner = CreatePolyline(structureTread.FullInner ?? structureTread.Inner, elevation, false))
            using (var fullOuter = CreatePolyline(structureTread.FullOuter ?? structureTread.Outer, elevation, false))
            using (var innerStringer = BuildStringerOffset(fullInner, fullOuter, true, GetStringerOffset(settings, true), false, elevation))
            using (var outerStringer = BuildStringerOffset(fullInner, fullOuter, false, -GetStringerOffset(settings, false), false, elevation)) {
                Polyline innerEdge = null,
                    outerEdge = null;
                try {
                    if (settings.FoldMode == 4) {
                        // Example: a base length of -40, steel 6 and bolt clearance 2 give 40 + 12
                        // + 2 + 30 = 84. This value is passed to TrimPolylineVertices for both
                        // ends before the cuts.
                        var extension = Math.Abs(baseLength) + 2.0 * settings.Steel + settings.BoltClearance + 30.0;
                        using (var inner = CreatePolyline(tread.Inner, elevation, false))
                        using (var outer = CreatePolyline(tread.Outer, elevation, false)) {
                            var frontCut = GetOffsetEndpoints(inner, outer, false, baseLength);
                            Point3d[] rearCut;
                            // If the next tread exists and is not a landing, the rear cut lies on
                            // the next tread's front edge, offset by the base length plus two
                            // steel thicknesses and the bolt clearance. Otherwise it lies on this
                            // tread's rear edge, and for the FFL tread that offset is 0.
                            if (index + 1 < Count && !treads[index + 1].Landing) {
                                using (var nextInner = CreatePolyline(treads[index + 1].Inner, elevation, false))
                                using (var nextOuter = CreatePolyline(treads[index + 1].Outer, elevation, false))
                                    rearCut = GetOffsetEndpoints(nextInner, nextOuter, false, baseLength + 2.0 * settings.Steel + settings.BoltClearance);
                            } else
                                rearCut = GetOffsetEndpoints(inner, outer, true, isFinal ? 0.0 : baseLength + 2.0 * settings.Steel + settings.BoltClearance);
                            using (var extendedInner = CreatePolyline(TrimPolylineVertices(innerStringer, extension, -extension), elevation, false))
                            using (var extendedOuter = CreatePolyline(TrimPolylineVertices(outerStringer, extension, -extension), elevation, false))
                            using (var innerFront = SplitPolyline(extendedInner, frontCut, true))
                            using (var outerFront = SplitPolyline(extendedOuter, frontCut, true)) {
                                // Each stringer edge is cut first at the front line and then at
                                // the rear line. The two splits keep opposite sides.
                                innerEdge = SplitPolyline(innerFront, rearCut, false);
                                outerEdge = SplitPolyline(outerFront, rearCut, false);
                            }
                        }
                    } else {
                        innerEdge = CreatePolyline(TrimPolylineVertices(innerStringer, front, back), elevation, false);
                        outerEdge = CreatePolyline(TrimPolylineVertices(outerStringer, front, back), elevation, false);
                    }
                    innerStart = innerEdge.StartPoint;
                    outerStart = outerEdge.StartPoint;
                    innerEnd = innerEdge.EndPoint;
                    outerEnd = outerEdge.EndPoint;
                    // The inner edge runs forward and the outer edge is reversed onto its end,
                    // which gives one closed loop. The two edges are disposed in finally because
                    // only this new polyline is returned.
                    return CreatePolyline(ReadCurve((Curve)innerEdge).Concat(ReversePath(ReadCurve((Curve)outerEdge))), elevation, true);
                } finally {
                    if (innerEdge != null)
                        innerEdge.Dispose();
                    if (outerEdge != null)
                        outerEdge.Dispose();
                }
            }
        }
        void AddTreadDimensions(Settings settings, int index, List<Entity> items, List<string> names) {
            Point3d innerStart, outerStart, innerEnd, outerEnd;
            // The mask is built at the underside of the tread finish and disposed in finally.
            var mask = GetTreadOutline(settings, index, GetTreadLevel(settings, index) - settings.Finish, out innerStart, out outerStart, out innerEnd, out outerEnd);
            try {
                // The last tread uses the rise from the tread below. Every other tread uses the
                // rise to the tread above. Example: levels 0, 180 and 360 give 180 for each.
                var rise = index + 1 >= Count ? GetTreadLevel(settings, index) - GetTreadLevel(settings, index - 1) : GetTreadLevel(settings, index + 1) - GetTreadLevel(settings, index);
                using (var inner = CreatePolyline(treads[index].Inner, 0.0, false))
                using (var outer = CreatePolyline(treads[index].Outer, 0.0, false))
                    Licensing.StairBuilder2.RegisterLevel(mask, GetTreadLevel(settings, index) - GetTreadLevel(settings, index - 1), (inner.Length + outer.Length) / 2.0, null);
                // The step is flagged as starting a flight when it is the first tread or follows a
                // landing. It is flagged as ending one when it is the last tread or precedes a
                // landing. It is also flagged when the mask has any clockwise arc (negative
                // bulge). The final flag is false only for the FFL tread.
                Licensing.StairBuilder.BuildStep(settings, mask, innerStart, outerStart, innerEnd, outerEnd, rise, UiText.StringTable.GetString1340(), index == 0 || treads[index - 1].Landing, index == Count - 1 || treads[index + 1].Landing, items, names, (settings.IncludeFFLTread && index == Count - 1 ? UiText.StringTable.GetString52() : UiText.StringTable.GetString8()), Enumerable.Range(0, mask.NumberOfVertices).Any(z => mask.GetBulgeAt(z) < 0.0), !settings.IncludeFFLTread || !(index == Count - 1));
            } finally {
                if (mask != null)
                    mask.Dispose();
            }
        }
        sealed class PendingSource {
            internal ObjectId Original;
            internal string OriginalSignature;
            internal List<PathPoint> Vertices;
            internal double Elevation;
            internal int Front;
            internal int Rear;
            internal bool InnerA;
        }
        /// <summary>
        /// The field is readonly, but its contents can still be changed.
        /// </summary>
        readonly List<PendingSource> pendingSources = new List<PendingSource>();
        internal bool UseGroupedBlocks = true;
        internal bool AddRiserDepth = true;
        internal double RearOverlap = 25.0;
        internal int LevelMode = 1;
        internal double NosingOverhang = 25.0;
        /// <summary>
        /// The default landing threshold of 400 feeds IsLandingAt below.
        /// </summary>
        internal double LandingThreshold = 400.0;
        readonly List<Tread> treads = new List<Tread>();
        /// <summary>
        /// Whether a tread counts as a landing depends on its average length compared with
        /// LandingThreshold through PathMath.IsLongSpan.
        /// </summary>
        bool IsLandingAt(int index)
            => PathMath.IsLongSpan(AverageTreadLength(treads[index]), LandingThreshold);
        /// <summary>
        /// A bulge of 0 marks a straight segment into the next point, and a nonzero bulge marks an
        /// arc.
        /// </summary>
        internal sealed class PathPoint {
            internal Point2d Point;
            internal double Bulge;
            internal PathPoint(Point2d point, double bulge = 0.0) {
                Point = point;
                Bulge = bulge;
            }
            /// <summary>
            /// Writes X, Y and Bulge as attributes whose names FromXml reads back.
            /// </summary>
            internal System.Xml.Linq.XElement ToXml() => new System.Xml.Linq.XElement(UiText.StringTable.GetString1304(),
                IxteRo.Route.DoubleAttribute(UiText.StringTable.GetString65(), Point.X), IxteRo.Route.DoubleAttribute(UiText.StringTable.GetString66(), Point.Y), IxteRo.Route.DoubleAttribute(UiText.StringTable.GetString2671(), Bulge));
            internal static PathPoint FromXml(System.Xml.Linq.XElement e) =>
                new PathPoint(new Point2d(Workflow.ReadDouble(e, UiText.StringTable.GetString65(), 0), Workflow.ReadDouble(e, UiText.StringTable.GetString66(), 0)), Workflow.ReadDouble(e, UiText.StringTable.GetString2671(), 0));
        }
        internal sealed class Tread {
            internal List<PathPoint> Inner;
            internal List<PathPoint> Outer;
            /// <summary>
            /// FullInner and FullOuter may be null. GetTreadOffset then returns 0, and
            /// GetTreadOutline falls back to Inner and Outer.
            /// </summary>
            internal List<PathPoint> FullInner;
            internal List<PathPoint> FullOuter;
            /// <summary>
            /// DrawElevation averages these two corrections into the rear gap of the tread.
            /// </summary>
            internal double RearInnerCorrection;
            internal double RearOuterCorrection;
            /// <summary>
            /// FrontBuildUp only moves the steel start in the elevation when a structure original
            /// exists.
            /// </summary>
            internal double FrontBuildUp;
            internal bool Landing;
            /// <summary>
            /// Level is null when it is unknown, and ToXml then leaves the attribute out.
            /// </summary>
            internal double? Level;
            /// <summary>The element FromXml reads: landing flag, level when known, and the four paths (the full ones when kept).</summary>
            internal System.Xml.Linq.XElement ToXml() => new System.Xml.Linq.XElement(UiText.StringTable.GetString1305(),
                new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1262(), Landing), Level.HasValue ? IxteRo.Route.DoubleAttribute(UiText.StringTable.GetString67(), Level.Value) : null,
                BuildVertexElement(UiText.StringTable.GetString1306(), Inner), BuildVertexElement(UiText.StringTable.GetString5(), Outer),
                FullInner == null ? null : BuildVertexElement(UiText.StringTable.GetString1307(), FullInner), FullOuter == null ? null : BuildVertexElement(UiText.StringTable.GetString1308(), FullOuter));
        }
        sealed class SourceOutline {
            internal ObjectId OutlineId;
            internal double Elevation;
            internal List<PathPoint> Vertices;
        }
        /// <summary>
        /// Depth is the mean walking length, so MeanGoing averages mid lengths.
        /// </summary>
        double GetTreadDepth(Tread tread) {
            return GetTreadMidLength(tread);
        }
    }
}
