/*
 * Builds a plan-view fabrication detail of a span of the model's route and draws it, with
 * dimensions and notes, into a block tied to one outline polyline. BuildFabDetail samples the
 * route between two stations into arc segments, offsets them by half the height to both sides and
 * rotates the result so its end-to-end chord lies along X. It also collects notes on the straight
 * length or on each distinct arc's radius and sweep. DrawDetailBlock clears or creates the
 * outline's block, dimensions the outline, lifts the detail geometry above it and writes the
 * notes. DetailResult holds the entities until DrawDetailBlock appends them, and its Dispose frees
 * only those never added to a database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace App.FieldReset
{
    internal static class FabDetailDrawer
    {
        internal const string Tag = "WELROZOSplitFabDetail";
        private const string Layer = "WELROZO_FAB_DETAIL";
        /// <summary>
        /// Vertical space between the outline's top and the detail's lowest point; DrawDetailBlock
        /// and Room both use it.
        /// </summary>
        internal const double Gap = 125;
        internal const double TextHeight = 25;

        /// <summary>
        /// Reuses a style that already has this name. Otherwise it upgrades the table to write and
        /// adds one; TextSize 0 leaves the height free, so each MText's TextHeight applies.
        /// </summary>
        internal static ObjectId EnsureTextStyle(Database db, Transaction tr)
        {
            var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            if (tst.Has(UiText.StringTable.sJ())) return tst[UiText.StringTable.sJ()];
            tst.UpgradeOpen();
            var ts = new TextStyleTableRecord { Name = UiText.StringTable.sJ(), FileName = UiText.StringTable.abK(), TextSize = 0 };
            var id = tst.Add(ts);
            tr.AddNewlyCreatedDBObject(ts, true);
            return id;
        }

        /// <summary>
        /// An existing style is returned unchanged, even if its settings differ. A new one uses
        /// decimal units with two places, text above the line and text height equal to TextHeight.
        /// </summary>
        private static ObjectId EnsureDimStyle(Database db, Transaction tr, ObjectId textStyle)
        {
            var dst = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
            if (dst.Has(UiText.StringTable.abk())) return dst[UiText.StringTable.abk()];
            dst.UpgradeOpen();
            var ds = new DimStyleTableRecord
            {
                Name = UiText.StringTable.abk(), Dimtxsty = textStyle,
                Dimtxt = TextHeight, Dimscale = 1, Dimlfac = 1, Dimdec = 2, Dimlunit = 2,
                Dimtad = 1, Dimasz = 12, Dimexo = 5, Dimexe = 8
            };
            var id = dst.Add(ds);
            tr.AddNewlyCreatedDBObject(ds, true);
            return id;
        }

        internal sealed class DetailResult : IDisposable
        {
            internal readonly List<Entity> Geometry = new();
            internal readonly List<string> Notes = new();
            internal Extents3d Bounds;
            internal Point3d FacePoint;
            internal bool Rolled;
            internal bool HasStraight;
            internal bool HasPlanCorner;
            internal double Height => Bounds.MaxPoint.Y - Bounds.MinPoint.Y;
            /// <summary>
            /// Vertical space the detail needs: its height, the gap, and 48 per note plus two extra
            /// lines. For example, Height 300 with 2 notes gives 300 + 125 + 48 * 4 = 617; with no
            /// geometry it is 0.
            /// </summary>
            internal double Room => Geometry.Count == 0 ? 0 : Height + Gap + 48 * (Notes.Count + 2);

            public void Dispose()
            {
                foreach (var e in Geometry)
                {
                    // A null ObjectId means the entity was never appended, so it is freed here;
                    // appended ones belong to the database.
                    if (e.ObjectId.IsNull && !e.IsDisposed) e.Dispose();
                }
            }
        }

        /// <summary>
        /// Chord from StartPoint to EndPoint with a signed sweep Angle in radians: 0 is straight,
        /// and a positive value turns counterclockwise about Z.
        /// </summary>
        private sealed class ArcSegment
        {
            internal Point3d StartPoint, EndPoint;
            internal double Angle;
            /// <summary>
            /// Uses chord = 2r·sin(|θ|/2). For example, chord 100 and θ = π/2 give 100 / 1.414 =
            /// 70.71; a straight segment divides by zero.
            /// </summary>
            internal double Radius => StartPoint.DistanceTo(EndPoint) / (2 * Math.Sin(Math.Abs(Angle) / 2));
            internal Point3d Centre
            {
                get
                {
                    var v = EndPoint - StartPoint;
                    // Midpoint plus the left normal scaled by 0.5/tan(θ/2), so a negative angle
                    // puts the centre on the right. From (0,0) to (100,0) with θ = π/2 this gives
                    // (50,50), which is 70.71 from both ends.
                    return StartPoint + v * 0.5 + Vector3d.ZAxis.CrossProduct(v) * (0.5 / Math.Tan(Angle / 2));
                }
            }
            /// <summary>
            /// A positive distance always moves to the left of travel. For an arc, the left side is
            /// toward the centre when the angle is positive, hence the signed radius change. It
            /// throws when the radius would fall to 0.001 or less.
            /// </summary>
            internal ArcSegment Offset(double distance)
            {
                if (Math.Abs(Angle) < 1e-10)
                {
                    Vector3d n = Vector3d.ZAxis.CrossProduct((EndPoint - StartPoint).GetNormal()) * distance;
                    return new ArcSegment { StartPoint = StartPoint + n, EndPoint = EndPoint + n };
                }
                var cu = Centre;
                double r = Radius - Math.Sign(Angle) * distance;
                if (r <= 1e-3) throw new ArgumentException(UiText.StringTable.aQx());
                return new ArcSegment { StartPoint = cu + (StartPoint - cu).GetNormal() * r, EndPoint = cu + (EndPoint - cu).GetNormal() * r, Angle = Angle };
            }
            internal Autodesk.AutoCAD.DatabaseServices.Polyline ToPolyline()
            {
                var pl = new Autodesk.AutoCAD.DatabaseServices.Polyline(2);
                // A polyline bulge is tan(sweep/4).
                pl.AddVertexAt(0, new Point2d(StartPoint.X, StartPoint.Y), Math.Tan(Angle / 4), 0, 0);
                pl.AddVertexAt(1, new Point2d(EndPoint.X, EndPoint.Y), 0, 0, 0);
                return pl;
            }
        }

        /// <summary>
        /// Returns segments covering [start, end] measured along the route. Parts of the window
        /// before 0 or past the route's length become straight chords between route.At points. s
        /// holds the station where the current part begins.
        /// </summary>
        private static List<ArcSegment> SampleRoute(IxteRo.Route route, double start, double end)
        {
            var result = new List<ArcSegment>();
            double s = 0;
            Action<double, double> seg = (x0, x1) => { if (x1 - x0 > 1e-6) result.Add(new ArcSegment { StartPoint = route.At(x0), EndPoint = route.At(x1) }); };
            if (start < 0) seg(start, Math.Min(0, end));
            foreach (IxteRo.RoutePart p in route.Parts)
            {
                if (s >= end) break;
                Autodesk.AutoCAD.DatabaseServices.Polyline P = p.Curve as Autodesk.AutoCAD.DatabaseServices.Polyline;
                Arc arc = p.Curve as Arc;
                if (P == null && arc == null && !(p.Curve is Line)) throw new ArgumentException(UiText.StringTable.abL());
                for (int i = 0, imax = P == null ? 1 : P.NumberOfVertices - 1; i < imax; i++)
                {
                    // Reversed parts walk their vertices backwards, so v indexes the polyline in
                    // its own order.
                    int v = p.Reverse ? imax - 1 - i : i;
                    double x0 = P == null ? 0 : P.GetDistanceAtParameter(v), x1 = P == null ? p.Length : P.GetDistanceAtParameter(v + 1), h = x1 - x0;
                    // o is where this piece starts, measured in the direction the route travels
                    // the part.
                    double o = p.Reverse ? p.Length - x1 : x0;
                    // The window is clipped into part-local distance.
                    double lo = Math.Max(o, start - s), hi = Math.Min(o + h, end - s);
                    if (hi - lo < 1e-6) continue;
                    // The piece's full sweep: 4·atan(bulge) for a polyline vertex, length/radius
                    // for an arc, 0 for a line. It is then negated for a downward normal and for
                    // reversed travel.
                    double turn = P != null ? 4 * Math.Atan(P.GetBulgeAt(v)) : arc != null ? p.Length / arc.Radius * Math.Sign(arc.Normal.Z) : 0;
                    if (P != null) turn *= Math.Sign(P.Normal.Z);
                    turn *= p.Reverse ? -1 : 1;
                    // Pieces are split so none sweeps more than a quarter turn; the clipped
                    // fraction scales the angle. For example, a full half turn gives n = 2, each
                    // with angle π/2.
                    int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(turn * (hi - lo) / h) / (Math.PI / 2)));
                    for (int j = 0; j < n; j++)
                        result.Add(new ArcSegment { StartPoint = p.At(lo + (hi - lo) * j / n), EndPoint = p.At(lo + (hi - lo) * (j + 1) / n), Angle = turn * (hi - lo) / (h * n) });
                }
                s += p.Length;
            }
            if (end > route.Length) seg(Math.Max(start, route.Length), end);
            return result;
        }

        /// <summary>
        /// Invariant culture keeps the decimal separator fixed whatever the machine's locale.
        /// </summary>
        private static string FormatNumber(double value) => value.ToString(UiText.StringTable.GetString346(), System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// A null model yields an empty result, which DrawDetailBlock treats as "no detail". The
        /// stations are first mapped through ReverseOffset, then ordered so the window runs
        /// forward.
        /// </summary>
        internal static DetailResult BuildFabDetail(SelleTra.Model model, XElement element, double stationA, double stationB, double height, double centreOffset = 0)
        {
            var result = new DetailResult();
            if (model == null) return result;
            try
            {
            double startStation = Stairs.MirrorHelpers.ReverseOffset(element, stationA);
            double endStation = Stairs.MirrorHelpers.ReverseOffset(element, stationB);
            var line = SampleRoute(model.Plan, Math.Min(startStation, endStation), Math.Max(startStation, endStation));
            // Compares the tangent at the end of one segment with the tangent at the start of the
            // next (each chord rotated by half its sweep). A dot product below 0.999999, roughly
            // 0.08°, marks a kink. This runs on the unoffset centreline.
            for (int i = 1; i < line.Count; i++)
                {
                    ArcSegment prev = line[i - 1], next = line[i];
                    var d1 = (prev.EndPoint - prev.StartPoint).GetNormal().RotateBy(prev.Angle / 2, Vector3d.ZAxis);
                    var d2 = (next.EndPoint - next.StartPoint).GetNormal().RotateBy(-next.Angle / 2, Vector3d.ZAxis);
                    if (d1.DotProduct(d2) < 0.999999) result.HasPlanCorner = true;
                }
            if (Math.Abs(centreOffset) > 1e-6)
                line = line.Select(l => l.Offset(centreOffset)).ToList();
            // An empty window throws; the catch below disposes any partial geometry and rethrows.
            if (line.Count == 0) throw new ArgumentException(UiText.StringTable.abl());
            Point3d a0 = line.First().StartPoint;
            Vector3d dir = line.Last().EndPoint - a0;
            double rot = dir.Length < 1e-3 ? 0 : Math.Atan2(dir.Y, dir.X);
            // Drops the start point to z = 0 and rotates about it so the chord points along +X, or
            // along -X for a mirrored element.
            Matrix3d up = Matrix3d.Displacement(new Vector3d(0, 0, -a0.Z)) * Matrix3d.Rotation((Stairs.MirrorHelpers.IsMirroredElement(element) ? Math.PI : 0) - rot, Vector3d.ZAxis, a0);

            var circles = new List<Tuple<Point3d, double, double>>();
            ArcSegment w = null, w2 = null;
            bool Rolled = false, HasStraight = false;
            // The face point is the middle of the middle segment's edge on the side chosen by
            // mirroring. For an arc, that middle is the start rotated by half the sweep about the
            // centre.
            ArcSegment edge = line[line.Count / 2].Offset((Stairs.MirrorHelpers.IsMirroredElement(element) ? 1 : -1) * height / 2);
            result.FacePoint = (Math.Abs(edge.Angle) < 1e-10 ? edge.StartPoint + (edge.EndPoint - edge.StartPoint) * 0.5 : edge.StartPoint.TransformBy(Matrix3d.Rotation(edge.Angle / 2, Vector3d.ZAxis, edge.Centre))).TransformBy(up);
            foreach (ArcSegment l in line)
                {
                    // l1 is the left edge and l2 the right edge, each half the height from the
                    // centreline.
                    ArcSegment l1 = l.Offset(height / 2), l2 = l.Offset(-height / 2);
                    // Colour 4 marks the centreline; 256 is ByLayer for the edges.
                    Action<ArcSegment, short> emit = (v, u) => { var pl = v.ToPolyline(); pl.TransformBy(up); pl.ColorIndex = u; result.Geometry.Add(pl); };
                    emit(l, 4);
                    emit(l1, 256);
                    emit(l2, 256);
                    // The first segment gets a cross line closing its start. After that, w and w2
                    // hold the previous edges, and any gap between consecutive edges, as at a plan
                    // corner, is bridged with a straight line.
                    if (w == null) emit(new ArcSegment { StartPoint = l1.StartPoint, EndPoint = l2.StartPoint }, 256);
                    else
                    {
                        if (w.EndPoint.DistanceTo(l1.StartPoint) > 1e-3) emit(new ArcSegment { StartPoint = w.EndPoint, EndPoint = l1.StartPoint }, 256);
                        if (w2.EndPoint.DistanceTo(l2.StartPoint) > 1e-3) emit(new ArcSegment { StartPoint = w2.EndPoint, EndPoint = l2.StartPoint }, 256);
                    }
                    w = l1; w2 = l2;
                    if (Math.Abs(l.Angle) < 1e-10) HasStraight = true;
                    else
                    {
                        Rolled = true;
                        var c = l.Centre;
                        var r = l.Radius;
                        var sg = Math.Sign(l.Angle);
                        // Arcs sharing a centre and radius within 0.02 and turning the same way
                        // are merged and their sweeps summed. Quarter-turn splits and part
                        // boundaries therefore report as one curve.
                        int j = circles.FindIndex(k => k.Item1.DistanceTo(c) < 0.02 && Math.Abs(k.Item2 - r) < 0.02 && Math.Sign(k.Item3) == sg);
                        if (j < 0) circles.Add(Tuple.Create(c, r, l.Angle)); else circles[j] = Tuple.Create(c, r, circles[j].Item3 + l.Angle);
                    }
                }
            // Closes the far end across the last pair of edges.
            var ln = new Line(w.EndPoint.TransformBy(up), w2.EndPoint.TransformBy(up));
            result.Geometry.Add(ln); result.Rolled = Rolled; result.HasStraight = HasStraight;
            // The length comes from the station difference, not from the offset geometry.
            if (!Rolled) result.Notes.Add(UiText.StringTable.abM() + FormatNumber(Math.Abs(endStation - startStation)) + UiText.StringTable.GetString347());
            else
            {
                // A total-sweep line is added only when there are several curves or some straight
                // run. Each curve then gets a line with its radius, sweep in degrees and turn
                // direction from the sign of the summed angle, numbered only when there is more
                // than one.
                if (circles.Count > 1 | HasStraight) result.Notes.Add(UiText.StringTable.abm() + FormatNumber(circles.Sum(c => Math.Abs(c.Item3)) * 180 / Math.PI) + UiText.StringTable.abN() + FormatNumber(Math.Abs(endStation - startStation)) + UiText.StringTable.GetString347());
                for (int ci = 0; ci < circles.Count; ci++)
                {
                    var c = circles[ci];
                    result.Notes.Add((circles.Count > 1 ? UiText.StringTable.abn() + (ci + 1).ToString() + UiText.StringTable.uL() : UiText.StringTable.GetString8()) + UiText.StringTable.abO() + FormatNumber(c.Item2) + UiText.StringTable.abo() + FormatNumber(Math.Abs(c.Item3) * 180 / Math.PI) + UiText.StringTable.abP() + (c.Item3 > 0 ? UiText.StringTable.abQ() : UiText.StringTable.abp()));
                }
            }
            // Geometry is non-empty here, because a non-empty line always produces polylines.
            var e = result.Geometry[0].GeometricExtents;
            foreach (Entity en in result.Geometry.Skip(1)) e.AddExtents(en.GeometricExtents);
            result.Bounds = e;
            return result;
            }
            catch { result.Dispose(); throw; }
        }

        private static void AddEntity(Transaction tr, BlockTableRecord record, Entity entity) { entity.Layer = UiText.StringTable.sK(); record.AppendEntity(entity); tr.AddNewlyCreatedDBObject(entity, true); }
        private static Point3d Pt(double x, double y) => new Point3d(x, y, 0);

        /// <summary>
        /// Text hangs from its top centre, so y is the top edge of the text.
        /// </summary>
        private static void AddText(Transaction tr, BlockTableRecord record, ObjectId textStyle, double x, double y, string contents)
        {
            AddEntity(tr, record, new MText { Location = Pt(x, y), Attachment = AttachmentPoint.TopCenter, TextHeight = TextHeight, TextStyleId = textStyle, Contents = contents });
        }

        private static void AddDimension(Transaction tr, BlockTableRecord record, ObjectId dimStyle, bool vertical, Point3d from, Point3d to, Point3d dimLine, string text)
        {
            // A dimension whose measured span is 0.01 or less is skipped.
            if (Math.Abs(vertical ? to.Y - from.Y : to.X - from.X) > 0.01)
                AddEntity(tr, record, new RotatedDimension(vertical ? Math.PI / 2 : 0, from, to, dimLine, text, dimStyle));
        }

        /// <summary>
        /// Stations are X coordinates in the outline's own drawing space. The block is named from
        /// the outline's handle, so each outline keeps one block, and a rerun empties and refills
        /// it.
        /// </summary>
        internal static void DrawDetailBlock(Database db, Transaction tr, BlockTableRecord space, Autodesk.AutoCAD.DatabaseServices.Polyline outline, DetailResult detail, double stationA, double stationB, string title, string drawing, bool isRepeat = false)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            string name = UiText.StringTable.abq() + outline.Handle.ToString();
            BlockTableRecord R;
            // The contents are snapshotted into an array before erasing, so the record is not
            // changed while it is being enumerated.
            if (bt.Has(name) && (R = (BlockTableRecord)tr.GetObject(bt[name], OpenMode.ForWrite)) != null)
                foreach (ObjectId id in R.Cast<ObjectId>().ToArray()) tr.GetObject(id, OpenMode.ForWrite).Erase();
            else
            {
                bt.UpgradeOpen();
                R = new BlockTableRecord { Name = name }; bt.Add(R); tr.AddNewlyCreatedDBObject(R, true);
                // The reference is inserted at the origin only when the block is new, so block
                // coordinates match the space's coordinates.
                AddEntity(tr, space, new BlockReference(Point3d.Origin, R.ObjectId));
            }
            ObjectId D1 = EnsureTextStyle(db, tr), S2 = EnsureDimStyle(db, tr, D1);
            Extents3d rail = outline.GeometricExtents;
            double xmin = rail.MinPoint.X, xmax = rail.MaxPoint.X, y = rail.MinPoint.Y, top = rail.MaxPoint.Y, cx = (xmin + xmax) / 2;
            AddDimension(tr, R, S2, false, Pt(xmin, y), Pt(xmax, y), Pt(cx, y - 90), UiText.StringTable.abR());
            AddDimension(tr, R, S2, true, Pt(xmax, y), Pt(xmax, top), Pt(xmax + TextHeight * 7.8, y), UiText.StringTable.abr());
            // The station span and the two end pieces are dimensioned only when the stations don't
            // already cover the full width.
            if (stationA - xmin > 0.01 || xmax - stationB > 0.01)
            {
                AddDimension(tr, R, S2, false, Pt(stationA, y), Pt(stationB, y), Pt(cx, y - 44), UiText.StringTable.abS());
                AddDimension(tr, R, S2, false, Pt(xmin, y), Pt(stationA, y), Pt(xmin, y - 44), UiText.StringTable.abs());
                AddDimension(tr, R, S2, false, Pt(stationB, y), Pt(xmax, y), Pt(xmax, y - 44), UiText.StringTable.abs());
            }
            AddText(tr, R, D1, cx, y - 5.4 * TextHeight, title);
            double[] r1 = null, r2 = null;
            // If either station lies outside the outline, the ArgumentException is swallowed and
            // the height dimensions are skipped.
            try { r1 = SelleTra.DevelopmentEdits.Bounds(outline, stationA); r2 = SelleTra.DevelopmentEdits.Bounds(outline, stationB); }
            catch (ArgumentException) { }
            if (r1 != null && r2 != null)
            {
                // The four heights are sorted so the chained vertical dimensions stack from the
                // bottom up.
                Point3d[] arm = new[] { Pt(xmax, y), Pt(stationA, r1[0]), Pt(stationB, r2[0]), Pt(xmax, top) }
                    .OrderBy(p => p.Y).ToArray();
                for (int ai = 1; ai < arm.Length; ai++)
                    AddDimension(tr, R, S2, true, arm[ai - 1], arm[ai], Pt(xmax + TextHeight * 3.4, y), UiText.StringTable.abs());
                // An angle is dimensioned only over a span longer than 1 with differing end
                // heights. Four interior samples must also lie within 0.05 of the straight line
                // between the ends.
                if (stationB - stationA > 1 && Math.Abs(r2[0] - r1[0]) > 0.01)
                {
                    bool alignedEnds = true;
                    try
                    {
                        foreach (double t in new[] { 0.2, 0.4, 0.6, 0.8 })
                            if (Math.Abs(SelleTra.DevelopmentEdits.Bounds(outline, stationA + (stationB - stationA) * t)[0] - (r1[0] + (r2[0] - r1[0]) * t)) > 0.05) alignedEnds = false;
                    }
                    catch (ArgumentException) { alignedEnds = false; }
                    if (alignedEnds)
                    {
                        // la is the lower end and lb the higher. The dimension's arc point lies
                        // along the bisector of the slope and the horizontal, at min(235,
                        // 0.32·span) from la.
                        bool rising = r1[0] < r2[0];
                        Point3d la = rising ? Pt(stationA, r1[0]) : Pt(stationB, r2[0]), lb = rising ? Pt(stationB, r2[0]) : Pt(stationA, r1[0]);
                        Point3d corner = Pt(lb.X, la.Y);
                        Vector3d outside = (lb - la).GetNormal() + (corner - la).GetNormal();
                        AddEntity(tr, R, new Point3AngularDimension(la, corner, lb, la + outside.GetNormal() * Math.Min(235, (stationB - stationA) * 0.32), UiText.StringTable.GetString8(), S2));
                    }
                }
            }
            if (detail.Geometry.Count == 0)
            {
                // With no detail geometry, only a placeholder note is written, and even that is
                // skipped for repeats.
                if (!isRepeat) AddText(tr, R, D1, cx, top + 93, UiText.StringTable.abT());
                return;
            }
            var Bnds = detail.Bounds;
            // Centres the detail over the outline and puts its bottom Gap above the top. The
            // entities are moved in place and appended, so the result's Dispose then leaves them
            // alone.
            Matrix3d T0 = Matrix3d.Displacement(new Vector3d(cx - (Bnds.MinPoint.X + Bnds.MaxPoint.X) / 2, top + Gap - Bnds.MinPoint.Y, 0));
            foreach (Entity e in detail.Geometry) { e.TransformBy(T0); AddEntity(tr, R, e); }
            Point3d P2 = detail.FacePoint.TransformBy(T0), L = Pt(P2.X, top + 53);
            // Draws a leader from just above the outline to the face point, with a two-stroke
            // arrowhead, unless this is a repeat or the point is too low.
            if (!isRepeat && P2.Y > L.Y + 10)
            {
                AddEntity(tr, R, new Line(L, P2));
                AddEntity(tr, R, new Line(P2, P2 - new Vector3d(11, 20, 0)));
                AddEntity(tr, R, new Line(P2, P2 - new Vector3d(-11, 20, 0)));
                AddEntity(tr, R, new MText { Location = Pt(L.X + 19, L.Y), Attachment = AttachmentPoint.MiddleLeft, TextHeight = TextHeight, TextStyleId = D1, Contents = UiText.StringTable.abt() });
            }
            // Notes start 48 above the detail and step 43 per line, within the 48 per line that
            // Room reserves.
            double nY = top + Gap + detail.Height + 48;
            foreach (string N in detail.Notes) { AddText(tr, R, D1, cx, nY, N); nY += 43; }
            AddText(tr, R, D1, cx, nY, isRepeat ? UiText.StringTable.abu() : UiText.StringTable.abU());
        }
    }
}
