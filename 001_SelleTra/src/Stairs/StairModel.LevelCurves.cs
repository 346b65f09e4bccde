/*
 * Part of the stair model that turns picked AutoCAD curves into a list of treads, lets the user
 * mark landings in a grid dialog, answers level and shape queries, and builds one steel riser for
 * a tread. Picked curves pass through SelectCurves, ReadOutlines (flattened to 2D and sorted by
 * Z), GroupByLevel and JoinGroups, giving one inner and one outer path per level. FromLevelCurves
 * then orients each path so it starts where the previous tread's path ends. Every member reads or
 * writes the shared treads list, so tread index i means the same tread everywhere. GetTreadLevel
 * maps indices to heights, including the virtual levels -1 and Count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using App.FieldReset;
using Licensing;
using UiText;

namespace Stairs
{
    sealed partial class StairModel
    {
        /// <summary>
        /// Appends the fold-part geometry and the end outline of tread i's riser to solids and
        /// layers. When folded (FoldMode 1), the riser hangs from tread i; otherwise it belongs to
        /// tread i+1, so t can reach Count on the last tread.
        /// </summary>
        void AddSteelRiser(TelsaNia.Settings settings, int i, List<Entity> solids, List<string> layers)
        {
            bool folded = settings.FoldMode == 1;
            int t = folded ? i : i + 1;

            double upper = GetTreadLevel(settings, i) - settings.Finish;
            // Unfolded risers start one steel thickness below the finished tread surface; folded
            // ones start at it.
            double lower = upper - (folded ? 0.0 : settings.Steel);

            double d = folded ? GetRiserBottom(settings, t) : GetRiserTop(settings, t);

            // The sign is chosen so drop is positive when the riser end lies beyond lower in the
            // fold's direction.
            double drop = folded ? lower - d : d - lower;
            // The drop must leave room for the bend radius plus one steel thickness; for example,
            // radius 5 and steel 4 give need 9, so drop must exceed 9.01.
            double need = StairSteelBuilder.EffectiveFoldRadius(settings) + settings.Steel;
            if (drop <= need + 0.01) throw new ArgumentException(StringTable.TreadTooShallow() + (i + 1) + StringTable.GetString113());

            Tread tread = treads[i];
            // The structural outline comes from structureOriginal when it is set, so the stringer
            // edges follow that model's tread instead of this one.
            Tread structural = this.structureOriginal == null ? tread : this.structureOriginal.treads[i];

            // When t equals Count there is no next tread, so the last tread's outline is reused
            // and bottomLanding is passed to the offset.
            bool bottomLanding = (t == Count);
            using Polyline aInner = CreatePolyline(treads[Math.Min(t, Count - 1)].Inner, 0.0, false);
            using Polyline aOuter = CreatePolyline(treads[Math.Min(t, Count - 1)].Outer, 0.0, false);
            Point3d[] sA = GetOffsetEndpoints(aInner, aOuter, bottomLanding, settings.RiserSetback + settings.RiserFinishDepth + (folded ? 0.0 : settings.Steel));
            // Offsetting one unit further and taking the normalised difference gives the direction
            // in which the offset grows. It is flipped for unfolded risers so that sB lies on the
            // other side of sA.
            Vector3d vAward = (GetOffsetEndpoints(aInner, aOuter, bottomLanding, settings.RiserSetback + settings.RiserFinishDepth + (folded ? 0.0 : settings.Steel) + 1)[0] - sA[0]).GetNormal() * (folded ? 1 : -1);
            // sB is the section line moved by the fold allowance, and it bounds the second cut
            // band.
            Point3d[] sB = new[] { sA[0] + vAward * need, sA[1] + vAward * need };

            bool ffl = settings.IncludeFFLTread && i == Count - 1;
            // Without structureOriginal the depth is computed; otherwise it is zero for the last
            // tread when the FFL tread is included, and settings.Back in all other cases.
            double sBack = this.structureOriginal == null ? ComputeRiserDepth(settings, ffl) : ffl ? 0.0 : settings.Back;

            using Polyline aInnerStruct = CreatePolyline(structural.FullInner ?? structural.Inner, upper, false);
            using Polyline aOuterStruct = CreatePolyline(structural.FullOuter ?? structural.Outer, upper, false);

            using Polyline polyIn = BuildStringerOffset(aInnerStruct, aOuterStruct, true, GetStringerOffset(settings, true), false, upper);
            using Polyline polyOut = BuildStringerOffset(aInnerStruct, aOuterStruct, false, -GetStringerOffset(settings, false), false, upper);

            // Only one end of the stringer edges is trimmed, depending on the mode, before the
            // edges are split.
            double cutL = folded ? 0.0 : settings.SFront;
            double cutR = folded ? (sBack - settings.SBack) : 0.0;

            using Polyline polyInCut = CreatePolyline(TrimPolylineVertices(polyIn, cutL, cutR), upper, false);
            using Polyline polyOutCut = CreatePolyline(TrimPolylineVertices(polyOut, cutL, cutR), upper, false);

            using Polyline polyA = SplitPolyline(polyInCut, sA, folded);
            using Polyline polyB = SplitPolyline(polyOutCut, sA, folded);
            using Polyline polyAB = SplitPolyline(polyA, sB, folded);
            using Polyline polyBB = SplitPolyline(polyB, sB, folded);

            using Polyline polyAEx = CreatePolyline(ReadCurve(polyA).Concat(ReversePath(ReadCurve(polyB))), upper, true);
            using Polyline polyBEx = CreatePolyline(ReadCurve(polyAB).Concat(ReversePath(ReadCurve(polyBB))), upper, true);

            // These are the ends of the first split pieces that meet the sA section; which end is
            // used follows the fold direction.
            Point3d sInEnd = folded ? polyA.StartPoint : polyA.EndPoint, sOutEnd = folded ? polyB.StartPoint : polyB.EndPoint;

            // Each closed outline joins the inner piece with the reversed outer piece, so the
            // vertices run around the outline in one direction.
            StairSteelBuilder.AddSteelFoldPart(polyAEx, polyBEx, sInEnd, sOutEnd, vAward, folded, need, settings.Steel, drop, lower, tread.Landing, solids, layers);

            using (Polyline poly1 = CreatePolyline(tread.Inner, 0.0, false))
            using (Polyline poly2 = CreatePolyline(tread.Outer, 0.0, false))
            {
                // Takes the last Solid3d in solids, which relies on AddSteelFoldPart having
                // appended the riser solid. Last throws if the list contains none.
                Solid3d riser = solids.OfType<Solid3d>().Last();

                // The rise is this tread's level minus the previous one; for i = 0,
                // GetTreadLevel(-1) returns settings.Base.
                StairBuilder2.WriteLevelAttributes(riser, GetTreadLevel(settings, i) - GetTreadLevel(settings, i - 1), 0.5 * (poly1.Length + poly2.Length));
            }

            // A clone is added because polyBEx is disposed when the method returns.
            AddNamedEntity(solids, layers, (Polyline)polyBEx.Clone(), tread.Landing ? StringTable.LandingEndLayer() : StringTable.EndLayer());
        }

        /// <summary>
        /// Shows the treads in a grid with their landing flags. It returns false and leaves the
        /// flags unchanged unless the dialog closes with OK.
        /// </summary>
        internal bool EditLandings()
        {
            TreadGridFiller filler = new TreadGridFiller
            {
                Router = this
            };

            using (SelleTra.SettingsForm settingsForm = new SelleTra.SettingsForm(StringTable.TreadInputSettings(), true))
            {
                // Only buttons whose DialogResult is OK are relabelled.
                foreach (Button i in settingsForm.Controls.OfType<Button>())
                { if (i.DialogResult == DialogResult.OK) i.Text = StringTable.TreadInputImportButtonText(); }

                TabPage tabPage = settingsForm.Tab(StringTable.TreadInputTreadsTab());
                settingsForm.Help(tabPage, StringTable.TreadInputTreadsHelp(), 12);

                filler.grid = new DataGridView
                {
                    Left = 18,
                    Top = 100,
                    Width = 610,
                    Height = 280,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                };

                filler.grid.Columns.Add(StringTable.TreadInputColumnTread(), StringTable.TreadInputColumnTreadHeader());
                filler.grid.Columns.Add(StringTable.TreadInputColumnRun(), StringTable.TreadInputColumnRunHeader());
                filler.grid.Columns.Add(
                    new DataGridViewCheckBoxColumn
                    {
                        Name = StringTable.TreadInputLandingColumn(),
                        HeaderText = StringTable.GetCachedString400()
                    });

                DataGridViewColumn col = filler.grid.Columns[0];
                // Only the landing checkbox column (index 2) stays editable.
                filler.grid.Columns[1].ReadOnly = col.ReadOnly = true;

                foreach (DataGridViewColumn column in filler.grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;

                // Rows are added in tread order, and later code relies on row i matching
                // treads[i].
                for (int i = 0; i < this.Count; i++) filler.grid.Rows.Add(i + 1, this.AverageTreadLength(this.treads[i]).ToString(StringTable.GetString346()), this.treads[i].Landing);

                tabPage.Controls.Add(filler.grid);

                Button highlightButton = new Button
                {
                    Text = StringTable.TreadInputHighlightLandingsButtonText() + LandingThreshold.ToString(StringTable.GetString346()) + StringTable.GetString347(),
                    Left = 18,
                    Top = 395,
                    Width = 230,
                    Height = 35,
                };

                tabPage.Controls.Add(highlightButton);

                // The highlight button overwrites every checkbox in the grid, so any ticks made by
                // hand before clicking it are lost.
                highlightButton.Click += filler.FillGrid;

                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(settingsForm) != DialogResult.OK) return false;

                // Read the (possibly) edited grid back; row order matches treads order.
                filler.grid.EndEdit();
                for (int i = 0; i < this.Count; i++)
                {
                    // Convert.ToBoolean turns a null cell value into false.
                    this.treads[i].Landing = Convert.ToBoolean(filler.grid.Rows[i].Cells[2].Value);
                }

                return true;
            }
        }

        internal int Count => treads.Count;
        /// <summary>
        /// Only the first tread is checked, so either every tread carries a level or none does; an
        /// empty list throws.
        /// </summary>
        internal bool HasLevels => treads[0].Level.HasValue;
        internal double TopTreadLevel => treads.Last().Level.Value;

        /// <summary>
        /// Without levels, each of Count+1 rises is 170. With levels, one more copy of the last
        /// rise is added; for example, Base 0 and top levels 2380 and 2550 give 2550 + 170 = 2720.
        /// This needs at least two treads.
        /// </summary>
        internal double DefaultHeight => !HasLevels ? (Count + 1) * 170.0 : (TopTreadLevel - Base) + (TopTreadLevel - treads[Count - 2].Level.Value);

        internal double GetTreadLevel(TelsaNia.Settings settings, int i)
        {
            // Index -1 stands for the stair base, and index Count stands for the arrival level.
            if (i < 0) return settings.Base;
            if (i == Count) return settings.Base + settings.Height;
            if (!HasLevels) return StationMath.ComputeStation(settings.Base, settings.Height, Count, i, settings.IncludeFFLTread);

            return StationMath.Offset(treads[i].Level.Value, settings.Finish, StructuralLevels);
        }

        /// <summary>
        /// The mean over all treads of TreadMidLength.
        /// </summary>
        internal double Width => treads.Average(Converters.Instance.TreadMidLength);

        internal bool Clockwise
        {
            get
            {
                Tread t = treads[0];

                // d1 sums the directions of the first inner and first outer segments, and d2 runs
                // across the stair from the inner start to the outer start.
                Vector2d d1 = t.Inner[1].Point - t.Inner[0].Point + (t.Outer[1].Point - t.Outer[0].Point), d2 = t.Outer[0].Point - t.Inner[0].Point;

                // A positive 2D cross product means d2 lies counter-clockwise from d1. For
                // example, d1 = (1,0) and d2 = (0,1) give 1, so the result is true.
                return d1.X * d2.Y - d1.Y * d2.X > 0.0;
            }
        }

        internal bool IsLandingTread(int i) => treads[i].Landing;

        internal bool IsStraightTread(int i)
        {
            Tread t = treads[i];

            return IsStraight(t.Inner) && IsStraight(t.Outer);
        }

        /// <summary>
        /// Needs at least one vertex. A path whose ends are closer than 0.001 counts as not
        /// straight.
        /// </summary>
        static bool IsStraight(List<PathPoint> polyLineIn)
        {
            StraightLineTest test = new StraightLineTest();

            test.start = polyLineIn[0].Point;
            test.axis = polyLineIn.Last().Point - test.start;

            if (test.axis.Length < 0.001) return false;

            // Each vertex, including the last, must have zero bulge and lie within 0.001 of the
            // axis.
            return polyLineIn.All(test.IsOnAxis);
        }

        static List<PathPoint> ReversePath(List<PathPoint> polyLine)
        {
            List<PathPoint> newPoly = new List<PathPoint>();

            // A bulge belongs to the segment that leaves its vertex, so the reversed vertex takes
            // the negated bulge of the vertex before it in the original order. For example, [A b0,
            // B b1, C 0] becomes [C -b1, B -b0, A 0].
            for (int i = polyLine.Count - 1; i >= 0; i--) newPoly.Add(new PathPoint(polyLine[i].Point, i == 0 ? 0.0 : -polyLine[i - 1].Bulge));

            return newPoly;
        }

        /// <summary>
        /// Flattens a line, arc or open polyline to 2D vertices. Z is dropped, and the last vertex
        /// always gets bulge 0.
        /// </summary>
        static List<PathPoint> ReadCurve(Curve crv)
        {
            if (crv is Line line)
            {
                return new List<PathPoint>
                {
                    new PathPoint(ToPoint2d(line.StartPoint), 0.0),
                    new PathPoint(ToPoint2d(line.EndPoint), 0.0)
                };
            }

            if (crv is Arc arc)
            {
                // Only arcs whose plane is parallel to XY are accepted.
                if ((Math.Abs(Math.Abs(arc.Normal.Z) - 1.0) > 1e-5)) throw new ArgumentException(StringTable.TreadInputErrorArc());

                return new List<PathPoint>
                {
                    new PathPoint(ToPoint2d(arc.StartPoint), Math.Tan(arc.TotalAngle / 4.0) * (arc.Normal.Z < 0.0 ? -1 : 1)),
                    new PathPoint(ToPoint2d(arc.EndPoint), 0.0)
                };
            }

            // Any other curve type, a closed polyline, one with fewer than two vertices or one
            // tilted out of XY is rejected.
            if (crv is not Polyline pl || pl.Closed || pl.NumberOfVertices < 2 || Math.Abs(Math.Abs(pl.Normal.Z) - 1.0) > 1e-5)
                throw new ArgumentException(StringTable.TreadInputErrorTreadShape());

            List<PathPoint> vertices = new List<PathPoint>();

            for (int i = 0; i < pl.NumberOfVertices; i++)
                vertices.Add(new PathPoint(ToPoint2d(pl.GetPoint3dAt(i)), i + 1 < pl.NumberOfVertices ? pl.GetBulgeAt(i) * (pl.Normal.Z < 0.0 ? -1 : 1) : 0.0));

            return vertices;
        }

        private static Point2d ToPoint2d(Point3d p)
        {
            return new Point2d(p.X, p.Y);
        }

        static ObjectId[] SelectCurves(Editor editor, string message, bool optional = false)
        {
            PromptSelectionOptions pso = new PromptSelectionOptions
            {
                MessageForAdding = message
            };

            // The selection is restricted by the entity-type filter given in the string table.
            PromptSelectionResult psr = editor.GetSelection(pso, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, StringTable.GetCachedString613()) }));

            // Duplicate ids are removed. An optional prompt answered with nothing returns an empty
            // array; cancelling, or an empty answer to a required prompt, throws
            // OperationCanceledException.
            return psr.Status == PromptStatus.OK
                ? psr.Value.GetObjectIds().Distinct().ToArray()
                : optional && (psr.Status == PromptStatus.None || psr.Status == PromptStatus.Error)
                    ? new ObjectId[0]
                    : throw new OperationCanceledException();
        }

        static List<SourceOutline> ReadOutlines(Database database, ObjectId[] ids)
        {
            List<SourceOutline> c = new List<SourceOutline>();

            using (Transaction T = database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    Curve e = T.GetObject(id, OpenMode.ForRead) as Curve;

                    // Non-curves and curves whose ends differ in Z by more than 1e-3 are rejected,
                    // because each outline has to belong to one level.
                    if (e == null || Math.Abs(e.StartPoint.Z - e.EndPoint.Z) > 1e-3) throw new ArgumentException(StringTable.TreadInputErrorNotHorizontal());

                    // The start point's Z serves as the level of the whole curve.
                    c.Add(new SourceOutline { OutlineId = id, Elevation = e.StartPoint.Z, Vertices = ReadCurve(e) });
                }
            }

            // Sorting by elevation lets GroupByLevel work in a single pass.
            return c.OrderBy(Converters.Instance.OutlineElevation).ToList();
        }

        static List<List<SourceOutline>> GroupByLevel(List<SourceOutline> sortedCurves)
        {
            List<List<SourceOutline>> groups = new List<List<SourceOutline>>();

            foreach (SourceOutline c in sortedCurves)
            {
                // A new group starts when a curve is more than Tolerance above the first curve of
                // the current group, not above the previous curve. With Tolerance 1, elevations 0,
                // 0.6 and 1.2 give {0, 0.6} and {1.2}.
                if (groups.Count == 0 || (c.Elevation - groups.Last()[0].Elevation) > Tolerance) groups.Add(new List<SourceOutline>());

                groups.Last().Add(c);
            }

            return groups;
        }

        static List<PathPoint> PickPath(Editor editor, Database database, string message, double tolerance)
        {
            // Joins every picked curve into one path, whatever its elevation.
            return JoinGroups(ReadOutlines(database, SelectCurves(editor, message)).Select(Converters.Instance.OutlineVertexList).ToList(), tolerance);
        }

        /// <summary>
        /// Chains the pieces into one open path. The groups list is emptied as pieces are used, so
        /// callers pass a fresh list.
        /// </summary>
        static List<PathPoint> JoinGroups(List<List<PathPoint>> groups, double tolerance)
        {
            EndpointTracker tracker = new EndpointTracker();
            tracker.Tolerance2 = tolerance;
            // Each piece contributes its two end points.
            tracker.ends = groups.SelectMany(Converters.Instance.ExtremePoints).ToList();

            // An end near more than two ends, itself included, means three pieces meet at one
            // point.
            if (tracker.ends.Any(tracker.IsJunction))
                throw new ArgumentException(StringTable.TreadInputErrorFork());

            List<Point2d> dangling = tracker.ends.Where(tracker.IsDeadEnd).ToList();

            // A single open chain has exactly two unmatched ends; a closed loop has none, and
            // separate chains have four or more.
            if (dangling.Count != 2) throw new ArgumentException(StringTable.TreadInputErrorOpenLine());

            List<PathPoint> polyLine = new List<PathPoint>();

            tracker.tail = dangling[0];

            while (groups.Count > 0)
            {
                // With junctions excluded, only an unused piece can touch the current tail.
                int i = groups.FindIndex(tracker.IsClosedAtTail);

                if (i < 0) throw new ArgumentException(StringTable.TreadInputErrorUnconnected());

                List<PathPoint> group = groups[i];
                groups.RemoveAt(i);

                if (group[0].Point.GetDistanceTo(tracker.tail) > tracker.Tolerance2) group = ReversePath(group); // reverse if needed

                if (polyLine.Count > 0)
                {
                    // The shared vertex is snapped to the previous piece's end, and that duplicate
                    // end vertex, whose bulge is 0, is dropped.
                    group[0].Point = polyLine.Last().Point;
                    polyLine.RemoveAt(polyLine.Count - 1);
                }

                polyLine.AddRange(group);

                tracker.tail = group.Last().Point;
            }

            return polyLine;
        }

        // Converts the picked lines into the amalgamated polys of treads.
        internal static StairModel FromLevelCurves(Editor editor, Database database)
        {
            // Lets the user pick inner and outer outlines for each level. It returns one tread per
            // level, or null if the start pick is cancelled.
            StartPickFilter filter = new StartPickFilter();

            List<List<SourceOutline>> groups1 = GroupByLevel(ReadOutlines(database, SelectCurves(editor, StringTable.TreadInputInnerPrompt())));
            List<List<SourceOutline>> groups2 = GroupByLevel(ReadOutlines(database, SelectCurves(editor, StringTable.TreadInputOuterPrompt())));

            // A single shared level means one flat outline rather than a stack of levels, so the
            // other input mode is used.
            if (groups1.Count == 1 && groups2.Count == 1
                && Math.Abs(groups1[0][0].Elevation - groups2[0][0].Elevation) <= Tolerance)
            {
                editor.WriteMessage(StringTable.TreadInputAskingForAuto());

                return PromptTreads(editor, database);
            }

            if (groups1.Count < 2 || groups1.Count > 500) throw new ArgumentException(StringTable.TreadInputErrorLevelCount());

            if (groups1.Count != groups2.Count) throw new ArgumentException(StringTable.TreadInputErrorLevelMismatch() + groups1.Count + StringTable.TreadInputLevelMismatchSeparator() + groups2.Count + StringTable.TreadInputLevelMismatchSuffix());

            // Maps each picked curve to its level index. It catches a curve picked in both
            // selections and later sends each landing pick to its tread.
            Dictionary<ObjectId, int> recorded = new Dictionary<ObjectId, int>();

            StairModel model = new StairModel();

            for (int i = 0; i < groups1.Count; i++)
            {
                double Z = groups1[i][0].Elevation;

                List<SourceOutline> group = groups1[i].Concat(groups2[i]).ToList();

                // The inner and outer curves at one level must lie within Tolerance of each other.
                if (group.Max(Converters.Instance.OutlineElevation) - group.Min(Converters.Instance.OutlineElevation) > Tolerance)
                    throw new ArgumentException(StringTable.TreadInputErrorHeightCloseToSameLevel() + Z.ToString(StringTable.GetCachedString521()) + StringTable.GetCachedString674());

                foreach (SourceOutline c in group)
                {
                    if (recorded.ContainsKey(c.OutlineId)) throw new ArgumentException(StringTable.TreadInputErrorOverlappingResult());

                    recorded.Add(c.OutlineId, i);
                }

                try
                {
                    model.treads.Add(new Tread
                    {
                        Inner = JoinGroups(groups1[i].Select(Converters.Instance.OutlineVertexList).ToList(), Tolerance),

                        Outer = JoinGroups(groups2[i].Select(Converters.Instance.SelectVerticesCopy).ToList(), Tolerance),

                        Level = Z
                    });
                }
                catch (ArgumentException e)
                {
                    // The level's height is added to the message so the user can find the faulty
                    // level.
                    throw new ArgumentException(StringTable.TreadInputTreadErrorPrefix() + Z.ToString(StringTable.GetCachedString521()) + StringTable.TreadInputPointSuffix() + e.Message, e);
                }
            }

            filter.start = editor.GetEntity(StringTable.TreadInputStartPrompt());

            // Cancelling only after every check has passed returns null, not an exception.
            if (filter.start.Status != PromptStatus.OK) return null;

            // The start pick must be one of the inner curves on the lowest level.
            if (!groups1[0].Any(filter.MatchesStart)) throw new ArgumentException(StringTable.TreadInputErrorSelectionNotConnected());

            for (int i = 0; i < model.Count; i++)
            {
                Tread T = model.treads[i];

                if (i == 0)
                {
                    // The first tread has no previous tread, so it is oriented to end where the
                    // second tread's path touches it.
                    T.Inner = OrientToNext(T.Inner, model.treads[1].Inner, StringTable.TreadInputInnerName());
                    T.Outer = OrientToNext(T.Outer, model.treads[1].Outer, StringTable.TreadInputOuterName());
                }
                else
                {
                    Tread track = model.treads[i - 1];

                    // Later treads are anchored to the end point of the previous tread's path.
                    T.Inner = AnchorFirstVertex(T.Inner, track.Inner.Last().Point, Tolerance, i + 1, StringTable.TreadInputInnerName());
                    T.Outer = AnchorFirstVertex(T.Outer, track.Outer.Last().Point, Tolerance, i + 1, StringTable.TreadInputOuterName());
                }

                ValidateTread(T, i + 1);
            }

            foreach (ObjectId landingId in SelectCurves(editor, StringTable.TreadInputLandingsPrompt(), optional: true))
            {
                // Any curve from a level, inner or outer, marks that level's tread as a landing.
                if (!recorded.TryGetValue(landingId, out int t)) throw new ArgumentException(StringTable.TreadInputErrorLandingWrongSection());

                model.treads[t].Landing = true;
            }

            double Z2 = model.treads[0].Level.Value, Z1 = model.treads[1].Level.Value;
            // The base lies one rise below the first tread; for example, levels 170 and 340 give
            // Base 0.
            model.Base = Z2 - (Z1 - Z2);

            editor.WriteMessage(StringTable.TreadInputResultMessage() + model.Count + StringTable.TreadInputLevelsLabel() + model.treads.Count(Converters.Instance.IsLanding) +
                StringTable.TreadInputLandingsLabel());

            return model;
        }

        /// <summary>
        /// Returns polyLine oriented so that its last point touches one end of subLine. Exactly one
        /// of its ends may touch; both or neither throw.
        /// </summary>
        static List<PathPoint> OrientToNext(List<PathPoint> polyLine, List<PathPoint> subLine, string note)
        {
            bool join = subLine[0].Point.GetDistanceTo(polyLine[0].Point) <= Tolerance || subLine.Last().Point.GetDistanceTo(polyLine[0].Point) <= Tolerance,

                reverse = subLine[0].Point.GetDistanceTo(polyLine.Last().Point) <= Tolerance || subLine.Last().Point.GetDistanceTo(polyLine.Last().Point) <= Tolerance;

            if (join == reverse) throw new ArgumentException(StringTable.TreadInputErrorJoinProblem1() + note + StringTable.TreadInputErrorJoinProblem2());

            return join ? ReversePath(polyLine) : polyLine; // reverse if needed
        }

        /// <summary>The landings dialog's highlight button: ticks the rows whose tread is longer than LandingThreshold.</summary>
        sealed class TreadGridFiller
        {
            internal StairModel Router;
            internal DataGridView grid;
            internal void FillGrid(object sender, EventArgs e)
            {
                // Writes every row of column 2, assuming the grid holds one row per tread.
                for (int i = 0; i < Router.Count; i++) grid.Rows[i].Cells[2].Value = Router.IsLandingAt(i);
            }
        }

        /// <summary>The selectors the source readers pass to LINQ.</summary>
        sealed class Converters
        {
            /// <summary>
            /// A single shared instance whose methods are passed as LINQ selectors.
            /// </summary>
            internal static readonly Converters Instance = new Converters();
            /// <summary>A tread's width across the stair: the mean of its front and rear edge lengths.</summary>
            internal double TreadMidLength(Tread t) => (t.Inner[0].Point.GetDistanceTo(t.Outer[0].Point) + t.Inner.Last().Point.GetDistanceTo(t.Outer.Last().Point)) / 2;
            internal double OutlineElevation(SourceOutline c) => c.Elevation;
            internal List<PathPoint> OutlineVertexList(SourceOutline c) => c.Vertices;
            /// <summary>A copy, so the inner and outer paths never share vertices.</summary>
            internal List<PathPoint> SelectVerticesCopy(SourceOutline c) => c.Vertices.Select(v => new PathPoint(v.Point, v.Bulge)).ToList();
            /// <summary>
            /// Needs at least one vertex; for a single-vertex path, both points are the same.
            /// </summary>
            internal IEnumerable<Point2d> ExtremePoints(List<PathPoint> path) => new[] { path[0].Point, path.Last().Point };
            internal bool IsLanding(Tread t) => t.Landing;
        }

        /// <summary>Whether a path's vertices lie on the line from its start to its end, with straight segments.</summary>
        sealed class StraightLineTest
        {
            internal Point2d start;
            internal Vector2d axis;
            /// <summary>
            /// The unit axis crossed with the offset gives the perpendicular distance from the
            /// axis.
            /// </summary>
            internal bool IsOnAxis(PathPoint p)
            {
                Vector2d d = p.Point - start, u = axis.GetNormal();
                return Math.Abs(p.Bulge) < 1e-9 && Math.Abs(u.X * d.Y - u.Y * d.X) < 0.001;
            }
        }

        /// <summary>The loose ends of the picked pieces while JoinGroups chains them.</summary>
        sealed class EndpointTracker
        {
            /// <summary>
            /// A distance, compared against GetDistanceTo.
            /// </summary>
            internal double Tolerance2;
            internal List<Point2d> ends;
            internal Point2d tail;
            /// <summary>
            /// When p is itself in ends, it counts itself, so a matched end gives 2 and a free end
            /// gives 1.
            /// </summary>
            int Near(Point2d p) => ends.Count(e => e.GetDistanceTo(p) <= Tolerance2);
            /// <summary>Three or more ends meet here.</summary>
            internal bool IsJunction(Point2d p) => Near(p) > 2;
            /// <summary>No other end meets this one.</summary>
            internal bool IsDeadEnd(Point2d p) => Near(p) == 1;
            /// <summary>
            /// True when either end of the piece lies within tolerance of the tail.
            /// </summary>
            internal bool IsClosedAtTail(List<PathPoint> group) => group[0].Point.GetDistanceTo(tail) <= Tolerance2 || group.Last().Point.GetDistanceTo(tail) <= Tolerance2;
        }

        /// <summary>Whether an inner outline is the entity picked as the stair's start.</summary>
        sealed class StartPickFilter
        {
            internal PromptEntityResult start;
            /// <summary>
            /// Compares only ObjectIds.
            /// </summary>
            internal bool MatchesStart(SourceOutline c) => c.OutlineId == start.ObjectId;
        }
    }
}
