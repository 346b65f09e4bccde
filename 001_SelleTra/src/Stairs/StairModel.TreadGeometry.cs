/*
 * Edits, saves and rebuilds a stair's tread geometry: a modal dialog sets the source, nosing and
 * level options, and an XML attribute pair writes and reads the same flags. Step outlines come
 * from joining every tread's inner and outer rails into two long paths, and making one walking
 * path from them by blending or offsetting. That path is cut at stations where it crosses each
 * tread's boundary line. CreateAdjustedTreads uses the same station search to cut shifted treads
 * into a new model, which keeps a link back to this one so its drawing still reads the original
 * outlines. All of it reads the shared treads list, Count and sourceZ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.FieldReset;

namespace Stairs
{
    internal sealed partial class StairModel
    {
        /// <summary>
        /// True only when all three flags are set. EditSettings forces StructuralGeometry on
        /// whenever StructuralSource is chosen, so after that dialog this depends only on
        /// PolylineSource and StructuralSource.
        /// </summary>
        internal bool AddsFrontBuildUp { get { return PolylineSource && StructuralSource && StructuralGeometry; } }

        /// <summary>
        /// Passes the build-up flag, the riser finish depth from the given settings and
        /// NosingOverhang to PathMath.ComputeOffset. CreateAdjustedTreads uses the result as its
        /// rear pad.
        /// </summary>
        internal double ComputeFrontOffset(TelsaNia.Settings settings) { return PathMath.ComputeOffset(AddsFrontBuildUp, settings.RiserFinishDepth, NosingOverhang); }
        /// <summary>
        /// With front build-up the depth is always NosingOverhang and the polyline's own depth is
        /// ignored; otherwise the passed value is returned unchanged.
        /// </summary>
        internal double ResolveDepth(double polylineDepth) { return AddsFrontBuildUp ? NosingOverhang : polylineDepth; }

        internal bool EditSettings()
        {
            using (var dialog = new SelleTra.SettingsForm(UiText.StringTable.GetString1209(), true))
            {
                foreach (var button in dialog.Controls.OfType<System.Windows.Forms.Button>())
                    if (button.DialogResult == System.Windows.Forms.DialogResult.OK) button.Text = UiText.StringTable.GetCachedString608();

                // First tab: where the geometry comes from, whether nosings form the tread
                // boundaries, and the overlap and riser-depth options. The last two only matter
                // when nosings are not the boundaries.
                var dimensions = dialog.Tab(UiText.StringTable.GetString754());
                dialog.AddChoice(dimensions, UiText.StringTable.GetString1210(), new[] { UiText.StringTable.GetString1211(), UiText.StringTable.GetString1212() }, StructuralSource ? 1 : 0, 15);
                dialog.AddChoice(dimensions, UiText.StringTable.GetString1213(), new[] { UiText.StringTable.GetString1214(), UiText.StringTable.GetString1215() }, NosingBoundaries ? 0 : 1, 78);
                dialog.AddNumber(dimensions, UiText.StringTable.GetString1216(), UiText.StringTable.GetString1217(), RearOverlap, 0, 1000, 145);
                dialog.AddCheck(dimensions, UiText.StringTable.GetString1218(), UiText.StringTable.GetString1219(), AddRiserDepth, 202);
                dialog.Help(dimensions, UiText.StringTable.GetString1220(), 255);

                var levels = dialog.Tab(UiText.StringTable.GetString1221());
                dialog.AddChoice(levels, UiText.StringTable.GetString1043(), new[] { UiText.StringTable.GetString1222(), UiText.StringTable.GetString1223(), UiText.StringTable.GetString1224() }, LevelMode, 15);
                dialog.AddNumber(levels, UiText.StringTable.GetString1225(), UiText.StringTable.GetString1226(), Base, -1000000, 1000000, 82);
                // Seeds the floor height from InitialHeight while no positive FloorHeight is
                // stored, because the field's minimum is .001.
                dialog.AddNumber(levels, UiText.StringTable.GetString981(), UiText.StringTable.GetString1227(), FloorHeight > 0 ? FloorHeight : InitialHeight, .001, 1000000, 133);
                dialog.Help(levels, UiText.StringTable.GetString1228(), 185);

                var grid = new System.Windows.Forms.DataGridView { Left = 18, Top = 267, Width = 610, Height = 145, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill };
                grid.Columns.Add(UiText.StringTable.GetString1229(), UiText.StringTable.GetString1230()); grid.Columns.Add(UiText.StringTable.GetString1231(), UiText.StringTable.GetString1232());
                grid.Columns[0].ReadOnly = true; foreach (System.Windows.Forms.DataGridViewColumn c in grid.Columns) c.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
                // One row per tread plus a final row for the rise from the last tread to the
                // floor, so there are Count + 1 rows. Each row holds the rise below that level.
                // With levels at Base 0, 170 and 340 and an InitialHeight of 510, the rows read
                // 170, 170 and 170. Without levels every row starts at 170.
                for (int i = 0; i <= Count; i++)
                {
                    double height = 170;
                    if (HasLevels) { double below = i == 0 ? Base : treads[i - 1].Level.Value; double above = i == Count ? Base + InitialHeight : treads[i].Level.Value; height = above - below; }
                    grid.Rows.Add(i == Count ? UiText.StringTable.GetCachedString360() : (i + 1).ToString(), height.ToString(UiText.StringTable.GetCachedString521(), System.Globalization.CultureInfo.CurrentCulture));
                }
                levels.Controls.Add(grid);

                // Keeps the controls consistent with the selections. Base is enabled for mode
                // index 2 or higher, and the grid only for index 2. Overlap and riser depth are
                // enabled only when the second nosing option, meaning not nosing boundaries, is
                // chosen. It runs once now and again on each change.
                Action enabled = delegate
                {
                    int mode = ((System.Windows.Forms.ListControl)dialog.Choices[UiText.StringTable.GetString1043()]).SelectedIndex;
                    dialog.Numbers[UiText.StringTable.GetString1225()].Enabled = mode >= 2; grid.Enabled = mode == 2;
                    bool gross = ((System.Windows.Forms.ListControl)dialog.Choices[UiText.StringTable.GetString1213()]).SelectedIndex == 1;
                    dialog.Numbers[UiText.StringTable.GetString1216()].Enabled = gross;
                    dialog.Checks[UiText.StringTable.GetString1218()].Enabled = gross;
                };
                dialog.Choices[UiText.StringTable.GetString1043()].SelectedIndexChanged += delegate { enabled(); };
                dialog.Choices[UiText.StringTable.GetString1213()].SelectedIndexChanged += delegate { enabled(); };
                enabled();
                double[] entered = null;
                // Every row is checked on closing, whatever the level mode. A value that does not
                // parse in the current culture, or is below 25, sets DialogResult to None, selects
                // the bad cell and leaves entered unchanged. entered is filled only when all rows
                // pass.
                dialog.FormClosing += delegate
                {
                    double[] values = new double[grid.Rows.Count];
                    for (int i = 0; i < values.Length; i++) if (!double.TryParse(grid.Rows[i].Cells[1].Value as string, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out values[i]) || values[i] < 25) { dialog.DialogResult = System.Windows.Forms.DialogResult.None; grid.Rows[i].Cells[1].Selected = true; return; }
                    entered = values;
                };
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != System.Windows.Forms.DialogResult.OK) return false;

                // Choosing the structural source also turns StructuralGeometry on. Choosing
                // another source leaves StructuralGeometry as it was.
                StructuralSource = ((System.Windows.Forms.ListControl)dialog.Choices[UiText.StringTable.GetString1210()]).SelectedIndex == 1; if (StructuralSource) StructuralGeometry = true;
                NosingBoundaries = ((System.Windows.Forms.ListControl)dialog.Choices[UiText.StringTable.GetString1213()]).SelectedIndex == 0;
                RearOverlap = (double)dialog.Numbers[UiText.StringTable.GetString1216()].Value; AddRiserDepth = dialog.Checks[UiText.StringTable.GetString1218()].Checked;
                LevelMode = ((System.Windows.Forms.ListControl)dialog.Choices[UiText.StringTable.GetString1043()]).SelectedIndex;
                // Structural levels apply only when levels come from the source (mode 0) and the
                // source is structural.
                StructuralLevels = LevelMode == 0 && StructuralSource; Base = (double)dialog.Numbers[UiText.StringTable.GetString1225()].Value;
                FloorHeight = (double)dialog.Numbers[UiText.StringTable.GetString981()].Value;
                // Mode 0 copies each tread's stored source Z, mode 1 clears all levels, and mode 2
                // builds running totals of the grid rises. For example, Base 100 with rows 170,
                // 175 and 180 gives levels of 270 and 445.
                for (int i = 0; i < Count; i++)
                    treads[i].Level = LevelMode == 0 ? sourceZ[i] : LevelMode == 1 ? null : (double?)(Base + entered.Take(i + 1).Sum());
                // In grid mode the floor height becomes the sum of all rows, including the final
                // rise. With the rows above this is 525, which replaces the number typed in the
                // floor field.
                if (LevelMode == 2) FloorHeight = entered.Sum();
                return true;
            }
        }

        /// <summary>
        /// ReadAttributes reads back the same attribute names. sourceZ is written only when
        /// present.
        /// </summary>
        private IEnumerable<System.Xml.Linq.XAttribute> EnumerateAttributes()
        {
            yield return new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1233(), SourceConfirmed);
            yield return new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1234(), StructuralGeometry);
            yield return new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1235(), NosingOverhang);
            yield return new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1236(), LandingThreshold);
            yield return new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1237(), PolylineSource);
            yield return new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1238(), StructuralSource);
            yield return new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1239(), StructuralLevels);
            yield return new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1240(), NosingBoundaries);
            yield return new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1241(), AddRiserDepth);
            yield return new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1216(), RearOverlap);
            yield return new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1242(), FloorHeight);
            yield return new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1243(), LevelMode);
            // Z values are joined with ';' and written in round-trip format with the invariant
            // culture, so the matching parse in ReadAttributes gets back the same doubles on any
            // locale.
            if (sourceZ != null) yield return new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1244(), string.Join(";", sourceZ.Select(y => y.ToString("R", System.Globalization.CultureInfo.InvariantCulture))));
        }

        /// <summary>
        /// A missing attribute falls back to a fixed default: SourceConfirmed true, NosingOverhang
        /// 25, LandingThreshold 400, AddRiserDepth true, RearOverlap 25, FloorHeight 0 and
        /// LevelMode 1. All other flags default to false.
        /// </summary>
        private void ReadAttributes(System.Xml.Linq.XElement x)
        {
            SourceConfirmed = SelleTra.Workflow.ReadBool(x, UiText.StringTable.GetString1233(), true);
            StructuralGeometry = SelleTra.Workflow.ReadBool(x, UiText.StringTable.GetString1234(), false); NosingOverhang = SelleTra.Workflow.ReadDouble(x, UiText.StringTable.GetString1235(), 25);
            LandingThreshold = SelleTra.Workflow.ReadDouble(x, UiText.StringTable.GetString1236(), 400);
            PolylineSource = SelleTra.Workflow.ReadBool(x, UiText.StringTable.GetString1237(), false); StructuralSource = SelleTra.Workflow.ReadBool(x, UiText.StringTable.GetString1238(), false);
            StructuralLevels = SelleTra.Workflow.ReadBool(x, UiText.StringTable.GetString1239(), false); NosingBoundaries = SelleTra.Workflow.ReadBool(x, UiText.StringTable.GetString1240(), false);
            AddRiserDepth = SelleTra.Workflow.ReadBool(x, UiText.StringTable.GetString1241(), true); RearOverlap = SelleTra.Workflow.ReadDouble(x, UiText.StringTable.GetString1216(), 25);
            // LevelMode is read as a double and truncated to an int.
            FloorHeight = SelleTra.Workflow.ReadDouble(x, UiText.StringTable.GetString1242(), 0); LevelMode = (int)SelleTra.Workflow.ReadDouble(x, UiText.StringTable.GetString1243(), 1);
            // If the Z attribute is missing, any sourceZ already in memory is kept rather than
            // cleared.
            if (x.Attribute(UiText.StringTable.GetString1244()) != null) sourceZ = ((string)x.Attribute(UiText.StringTable.GetString1244())).Split(';').Select(y => double.Parse(y, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// Copies each vertex's 2D position and bulge into BulgePolyline's own vertex type.
        /// ToPointList converts back the other way.
        /// </summary>
        private static List<BulgePolyline.BulgeVertex> ToVertices(Autodesk.AutoCAD.DatabaseServices.Polyline p) { return Enumerable.Range(0, p.NumberOfVertices).Select(i => { var point = p.GetPoint2dAt(i); return new BulgePolyline.BulgeVertex(new BulgePolyline.Vector2D(point.X, point.Y), p.GetBulgeAt(i)); }).ToList(); }
        private static List<PathPoint> ToPointList(IEnumerable<BulgePolyline.BulgeVertex> source) { return Enumerable.Select(source, v => new PathPoint(new Autodesk.AutoCAD.Geometry.Point2d(v.Point.X, v.Point.Y), v.Bulge)).ToList(); }
        /// <summary>
        /// Returns a new polyline that the caller must dispose. The skew mode blends the two rails.
        /// Otherwise the chosen rail is offset by depth, with the side set by the sign computed
        /// below.
        /// </summary>
        private static Autodesk.AutoCAD.DatabaseServices.Polyline BlendPolylines(Autodesk.AutoCAD.DatabaseServices.Polyline inner, Autodesk.AutoCAD.DatabaseServices.Polyline outer, bool anchoredToInner, double depth, bool skew, double elevation)
        {
            if (skew) return CreatePolyline(ToPointList(BulgePolyline.BlendPolylines(ToVertices(inner), ToVertices(outer))), elevation, false);
            Autodesk.AutoCAD.DatabaseServices.Polyline back = anchoredToInner ? inner : outer;
            // The unit tangent at the start of the anchored rail. Rotating it by (-Y, X) gives its
            // left-hand normal.
            var normal = back.GetFirstDerivative(back.StartPoint).GetNormal();
            // The vector from the inner start to the outer start. It is the same whichever rail is
            // anchored.
            var drop = outer.StartPoint - inner.StartPoint;
            if (drop.Length < .001) throw new System.ArgumentException(UiText.StringTable.GetString1245());
            // The sign of the dot product tells which side of the anchored rail's start tangent
            // the outer start lies on. For example, tangent (1,0), left normal (0,1) and drop
            // (0,900) give side 1, so the offset is +depth.
            double side = new Autodesk.AutoCAD.Geometry.Vector3d(-normal.Y, normal.X, 0).DotProduct(drop.GetNormal());
            // Rails that start at the same point, or whose start gap runs along the tangent, give
            // no usable side, so an exception is thrown instead of guessing one.
            if (System.Math.Abs(side) < .001) throw new System.ArgumentException(UiText.StringTable.GetString1246());
            return CreatePolyline(ToPointList(BulgePolyline.OffsetPolyline(ToVertices(back), depth * System.Math.Sign(side))), elevation, false);
        }

        /// <summary>
        /// Returns Count step polylines, one per tread, all at elevation 0. On success the caller
        /// owns them; on any failure those already built are disposed and the exception is
        /// rethrown. It assumes at least one tread.
        /// </summary>
        private List<Autodesk.AutoCAD.DatabaseServices.Polyline> BuildStepPolylines(bool anchoredToInner, double depth, bool skew)
        {
            double[] innerLengths, outerLengths;
            var innerPoints = GetTreadPaths(true, out innerLengths);
            var outerPoints = GetTreadPaths(false, out outerLengths);
            var result = new List<Autodesk.AutoCAD.DatabaseServices.Polyline>();
            try
            {
                using (var inner = CreatePolyline(innerPoints, 0, false))
                using (var outer = CreatePolyline(outerPoints, 0, false))
                using (var blended = BlendPolylines(inner, outer, anchoredToInner, depth, skew, 0))
                using (var path = TrimToTreads(blended))
                {
                    // There are Count + 1 boundaries. The last one reuses the last tread with
                    // fullLanding set, which gives the end line of the flight.
                    var stations = new double[Count + 1];
                    for (int i = 0; i <= Count; i++)
                    {
                        var tread = treads[System.Math.Min(i, Count - 1)];
                        using (var treadInner = CreatePolyline(tread.Inner, 0, false)) using (var treadOuter = CreatePolyline(tread.Outer, 0, false))
                        {
                            bool fullLanding = i == Count;
                            var line = GetOffsetEndpoints(treadInner, treadOuter, fullLanding, 0);
                            // The seed point sits on the rail the path follows. For a skewed path,
                            // which lies between the rails, the midpoint of the boundary line is
                            // used instead.
                            var target = skew ? line[0] + (line[1] - line[0]) * 0.5 : anchoredToInner ? line[0] : line[1];
                            var closest = path.GetClosestPointTo(target, false);
                            double near = path.GetDistAtPoint(closest);
                            // Seeding with the distance of the nearest point picks the crossing
                            // closest to this tread when the line cuts a curved path more than
                            // once.
                            stations[i] = FindIntersectionDistance(path, line, near);
                            // Each boundary must lie more than .001 past the previous one along
                            // the path. Otherwise the trims that follow would get an empty or
                            // reversed range.
                            if (i > 0 && stations[i] <= stations[i - 1] + .001) throw new System.ArgumentException(UiText.StringTable.GetString1247());
                        }
                    }
                    var points = ReadCurve(path);
                    // Tread i is the piece of the path between stations i and i + 1.
                    for (int i = 0; i < Count; i++)
                        result.Add(CreatePolyline(TrimPath(points, stations[i], stations[i + 1]), 0, false));
                }
                return result;
            }
            catch
            {
                foreach (var polyline in result) polyline.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Cuts the path first at the boundary line across the first tread, passing true, and then
        /// at the full-landing line of the last tread, passing false. The returned polyline is new
        /// and owned by the caller.
        /// </summary>
        private Autodesk.AutoCAD.DatabaseServices.Polyline TrimToTreads(Autodesk.AutoCAD.DatabaseServices.Polyline path)
        {
            var first = treads[0]; var last = treads[Count - 1];
            using (var firstInner = CreatePolyline(first.Inner, 0, false)) using (var firstOuter = CreatePolyline(first.Outer, 0, false))
            using (var lastInner = CreatePolyline(last.Inner, 0, false)) using (var lastOuter = CreatePolyline(last.Outer, 0, false))
            {
                var start = GetOffsetEndpoints(firstInner, firstOuter, false, 0);
                var end = GetOffsetEndpoints(lastInner, lastOuter, true, 0);
                var trimmed = BulgePolyline.TrimToPoint(ToVertices(path), new BulgePolyline.Vector2D(start[0].X, start[0].Y), new BulgePolyline.Vector2D(start[1].X, start[1].Y), true);
                return CreatePolyline(ToPointList(BulgePolyline.TrimToPoint(trimmed, new BulgePolyline.Vector2D(end[0].X, end[0].Y), new BulgePolyline.Vector2D(end[1].X, end[1].Y), false)), 0, false);
            }
        }

        /// <summary>
        /// The step polylines for a key are built once and kept in the cache. Each index is handed
        /// out once: its slot is set to null, so ownership passes to the caller. A second request
        /// for the same index gets null back, and setting its elevation then fails.
        /// </summary>
        private Autodesk.AutoCAD.DatabaseServices.Polyline GetCachedPolyline(Dictionary<string, List<Autodesk.AutoCAD.DatabaseServices.Polyline>> cache, string key, int index, double elevation, bool anchoredToInner, double depth, bool skew)
        {
            List<Autodesk.AutoCAD.DatabaseServices.Polyline> polylines;
            if (!cache.TryGetValue(key, out polylines)) { polylines = BuildStepPolylines(anchoredToInner, depth, skew); cache.Add(key, polylines); }
            var polyline = polylines[index];
            polylines[index] = null;
            polyline.Elevation = elevation;
            return polyline;
        }

        /// <summary>
        /// Cuts p where the given line crosses it. keepStart chooses which side is kept, and the
        /// result keeps p's elevation.
        /// </summary>
        private static Autodesk.AutoCAD.DatabaseServices.Polyline SplitPolyline(Autodesk.AutoCAD.DatabaseServices.Polyline p, Autodesk.AutoCAD.Geometry.Point3d[] line, bool keepStart)
        {
            return CreatePolyline(ToPointList(BulgePolyline.TrimFromPoint(ToVertices(p), new BulgePolyline.Vector2D(line[0].X, line[0].Y), new BulgePolyline.Vector2D(line[1].X, line[1].Y), keepStart)), p.Elevation, false);
        }

        /// <summary>
        /// The mean of the inner and outer rail lengths. For example, 250 and 350 give 300.
        /// </summary>
        private double AverageTreadLength(Tread tread)
        {
            using (var inner = CreatePolyline(tread.Inner, 0, false)) using (var outer = CreatePolyline(tread.Outer, 0, false)) return (inner.Length + outer.Length) / 2;
        }

        /// <summary>
        /// A shallow copy of the public fields only, made through reflection. Reference-type fields
        /// are shared with the source, and properties or private fields are not copied.
        /// </summary>
        private static TelsaNia.Settings CloneSettings(TelsaNia.Settings source)
        {
            var copy = new TelsaNia.Settings();
            foreach (System.Reflection.FieldInfo field in typeof(TelsaNia.Settings).GetFields()) field.SetValue(copy, field.GetValue(source));
            return copy;
        }

        /// <summary>
        /// Returns new point objects, so neither input list is changed.
        /// </summary>
        private static List<PathPoint> JoinPaths(List<PathPoint> first, List<PathPoint> second)
        {
            var joined = first.Select(p => new PathPoint(p.Point, p.Bulge)).ToList();
            // The paths must meet within .101. The first path's last vertex is then dropped, so
            // the second path's start point is the one kept at the joint.
            if (joined.Last().Point.GetDistanceTo(second[0].Point) > .101) throw new System.ArgumentException(UiText.StringTable.GetString1248());
            joined.RemoveAt(joined.Count - 1);
            joined.AddRange(second.Select(p => new PathPoint(p.Point, p.Bulge)));
            return joined;
        }

        /// <summary>
        /// Chains every tread's rail into one path and records running lengths. Rails of 250 and
        /// 260 give stations [0, 250, 510]. With no treads it returns null.
        /// </summary>
        private List<PathPoint> GetTreadPaths(bool innerRail, out double[] stationLengths)
        {
            stationLengths = new double[Count + 1]; List<PathPoint> points = null;
            for (int i = 0; i < Count; i++)
            {
                var rail = innerRail ? treads[i].Inner : treads[i].Outer;
                using (var p = CreatePolyline(rail, 0, false)) stationLengths[i + 1] = stationLengths[i] + p.Length;
                // Consecutive rails are joined through JoinPaths, so each pair must meet within
                // its tolerance.
                points = points == null ? rail.Select(v => new PathPoint(v.Point, v.Bulge)).ToList() : JoinPaths(points, rail);
            }
            return points;
        }
        /// <summary>
        /// Keeps the part of the path between the distances start and end.
        /// </summary>
        private static List<PathPoint> TrimPath(List<PathPoint> points, double start, double end)
        {
            using (var p = CreatePolyline(points, 0, false))
            {
                // The range may stray outside the path by up to .001, and is clamped below. It
                // must still be longer than .001.
                if (start < -.001 || end > p.Length + .001 || end - start <= .001) throw new System.ArgumentException(UiText.StringTable.GetString1249());
                start = System.Math.Max(0, start); end = System.Math.Min(p.Length, end);
                // The cut is done in two OffsetVertices passes, by p.Length − end and then by
                // start on the reversed list. The final reversal restores the original direction.
                // For example, on a 1000 path with start 250 and end 510, the passes are 490 and
                // 250.
                return ReversePath(OffsetVertices(ReversePath(OffsetVertices(points, p.Length - end)), start));
            }
        }
        /// <summary>
        /// Returns the distance along p of the crossing with the line that lies nearest to near.
        /// </summary>
        private static double FindIntersectionDistance(Autodesk.AutoCAD.DatabaseServices.Polyline p, Autodesk.AutoCAD.Geometry.Point3d[] line, double near)
        {
            using (var l = new Autodesk.AutoCAD.DatabaseServices.Line(line[0], line[1]))
            {
                // ExtendArgument extends the boundary line, not the polyline, so a line shorter
                // than the rail spacing still finds its crossing.
                var hits = new Autodesk.AutoCAD.Geometry.Point3dCollection(); p.IntersectWith(l, Autodesk.AutoCAD.DatabaseServices.Intersect.ExtendArgument, hits, IntPtr.Zero, IntPtr.Zero);
                // Each hit is snapped back onto p before its distance is measured.
                var stations = new List<double>(); foreach (Autodesk.AutoCAD.Geometry.Point3d hit in hits) stations.Add(p.GetDistAtPoint(p.GetClosestPointTo(hit, false)));
                if (stations.Count == 0) throw new System.ArgumentException(UiText.StringTable.GetString1250());
                // If hits fall at 240 and 780 and near is 250, the result is 240.
                return stations.OrderBy(s => System.Math.Abs(s - near)).First();
            }
        }

        /// <summary>
        /// Builds a new model whose tread boundaries are moved back by the front offset. Settings
        /// are returned through replacement: a copy of edited with RiserSetback set to
        /// NosingOverhang.
        /// </summary>
        private StairModel CreateAdjustedTreads(TelsaNia.Settings edited, out TelsaNia.Settings replacement)
        {
            replacement = CloneSettings(edited); replacement.RiserSetback = NosingOverhang; double rearPad = ComputeFrontOffset(edited);
            double[] innerMeasured, outerMeasured; var innerPoints = GetTreadPaths(true, out innerMeasured); var outerPoints = GetTreadPaths(false, out outerMeasured);
            // Both rails get an extra length of rearPad * 20 + 1, and never less than 1, so
            // boundaries moved back from the first tread still cut the rail. For example, rearPad
            // 10 gives 201.
            double grid = System.Math.Max(1, rearPad*20 + 1); innerPoints = ReversePath(OffsetVertices(ReversePath(innerPoints), -grid)); outerPoints = ReversePath(OffsetVertices(ReversePath(outerPoints), -grid));
            var innerStations = new double[Count+1]; var outerStations = new double[Count+1];
            // The measured stations get the same amount added, so that they match distances on the
            // extended paths.
            for (int i=0;i<innerMeasured.Length;i++) { innerMeasured[i]+=grid; outerMeasured[i]+=grid; }
            using (var innerInitial=CreatePolyline(innerPoints,0,false)) using (var outerInitial=CreatePolyline(outerPoints,0,false))
            {
                for (int i=0;i<=Count;i++)
                {
                    var tread=treads[System.Math.Min(i,Count-1)]; bool fullLanding=i==Count;
                    using (var initialInner=CreatePolyline(tread.Inner,0,false)) using (var initialOuter=CreatePolyline(tread.Outer,0,false))
                    {
                        // The floor boundary stays in place when the floor tread is included.
                        // Every other boundary line is offset by −rearPad.
                        double setback = fullLanding && edited.IncludeFFLTread ? 0 : -rearPad;
                        var line=GetOffsetEndpoints(initialInner,initialOuter,fullLanding,setback);
                        // Each rail gets its own station. The search is seeded at the measured
                        // station minus the pad, where the shifted line is expected to cross.
                        innerStations[i]=FindIntersectionDistance(innerInitial,line,innerMeasured[i]-rearPad);
                        outerStations[i]=FindIntersectionDistance(outerInitial,line,outerMeasured[i]-rearPad);
                        // Both rails must keep strictly increasing stations. The message includes
                        // the boundary index.
                        if (i>0 && (innerStations[i]<=innerStations[i-1]+.001 || outerStations[i]<=outerStations[i-1]+.001)) throw new System.ArgumentException(UiText.StringTable.GetString1251()+i+UiText.StringTable.GetString1252());
                    }
                }
            }
            // structureOriginal points back to this model, so GetTreadPolyline on the new model
            // draws the unshifted outlines. Fields not listed here are not copied.
            var layout=new StairModel{SourceConfirmed=true,Base=Base,PolylineSource=PolylineSource,NosingBoundaries=NosingBoundaries,AddRiserDepth=AddRiserDepth,RearOverlap=RearOverlap,FloorHeight=FloorHeight,LevelMode=LevelMode,structureOriginal=this};
            for (int i=0;i<Count;i++)
            {
                var tread=treads[i];
                var inner=TrimPath(innerPoints,innerStations[i],innerStations[i+1]); var outer=TrimPath(outerPoints,outerStations[i],outerStations[i+1]);
                // When the new start lies more than .001 before the measured one, the gap piece of
                // the rail is put in front of the tread's full outline. Otherwise that outline is
                // copied unchanged.
                var fullInner = innerMeasured[i]-innerStations[i]>.001 ? JoinPaths(TrimPath(innerPoints,innerStations[i],innerMeasured[i]),tread.FullInner ?? tread.Inner) : (tread.FullInner ?? tread.Inner).Select(v=>new PathPoint(v.Point,v.Bulge)).ToList();
                var fullOuter = outerMeasured[i]-outerStations[i]>.001 ? JoinPaths(TrimPath(outerPoints,outerStations[i],outerMeasured[i]),tread.FullOuter ?? tread.Outer) : (tread.FullOuter ?? tread.Outer).Select(v=>new PathPoint(v.Point,v.Bulge)).ToList();
                // FrontBuildUp is the mean gap at the front on both rails. For example, gaps of 10
                // and 12 give 11. With nosing boundaries, the rear corrections hold the gap at the
                // next boundary.
                layout.treads.Add(new Tread(){Inner=inner,Outer=outer,FullInner=fullInner,FullOuter=fullOuter,FrontBuildUp=((innerMeasured[i]-innerStations[i])+(outerMeasured[i]-outerStations[i]))/2,Landing=tread.Landing,Level=HasLevels?GetTreadLevel(edited,i):(double?)null,RearInnerCorrection=NosingBoundaries?innerMeasured[i+1]-innerStations[i+1]:0,RearOuterCorrection=NosingBoundaries?outerMeasured[i+1]-outerStations[i+1]:0});
            }
            return layout;
        }

        /// <summary>
        /// A model made by CreateAdjustedTreads reads its outline from the original model's tread.
        /// The full outlines are used when present.
        /// </summary>
        private Autodesk.AutoCAD.DatabaseServices.Polyline GetTreadPolyline(int index, TelsaNia.Settings s, double elevation, bool fullLanding)
        {
            var original=structureOriginal == null ? treads[index] : structureOriginal.treads[index];
            // Without an original, the back depth comes from ComputeRiserDepth. With one, it is
            // the settings' Back, or 0 on the full landing. The solid's base is set Finish below
            // the given elevation.
            var ss=CloneSettings(s);ss.Back=structureOriginal==null?ComputeRiserDepth(s,fullLanding):(fullLanding?0:s.Back);
            using(var inner=CreatePolyline(original.FullInner??original.Inner,elevation,false))using(var outer=CreatePolyline(original.FullOuter??original.Outer,elevation,false))return BuildStringerSolid(inner,outer,ss,elevation-s.Finish,fullLanding);
        }
        /// <summary>
        /// top is the tread itself in fold mode 1 and the one below it otherwise. For example, with
        /// fold mode 0 tread 0 gives top −1, which is false. Steel risers and a riser at the tread
        /// are also required. The top limit drops to Count − 1 when the floor tread is included.
        /// </summary>
        private bool IsTreadVisible(TelsaNia.Settings s,int tread){int top=s.FoldMode==1?tread:tread-1;return StairSteelBuilder.HasSteelRisers(s)&&HasRiserAt(s,tread)&&tread>=0&&tread<=(s.IncludeFFLTread?Count-1:Count)&&top>=0&&top<Count;}
        /// <summary>
        /// Fold mode 1 tests the same tread; any other mode tests the next one up.
        /// </summary>
        private bool IsAdjacentTreadVisible(TelsaNia.Settings s,int tread){return IsTreadVisible(s,s.FoldMode==1?tread:tread+1);}
    }
}
