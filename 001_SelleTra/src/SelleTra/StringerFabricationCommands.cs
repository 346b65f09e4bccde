/*
 * Turns a closed stringer outline polyline in AutoCAD into a flat cutting blank and gathers the X
 * positions where such an outline must be split. The extend command reads start and end allowances
 * from the user. ViewedBlank swaps the two allowances for uphill-left views, and BuildBlank
 * lengthens the vertical end edges along the profile's slope. The blank is checked against the bed
 * size and placed below the source, with cyan trim lines marking the original ends.
 * RequiredSplits, SplitGuide, ClipX and Area are polygon helpers for cutting an outline into
 * bed-sized pieces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Licensing;
using Stairs;
using UiText;

namespace SelleTra
{
    public partial class StringerFabricationCommands
    {
        /// <summary>
        /// Bed size in drawing units; FitsBed accepts a part in either orientation.
        /// </summary>
        const double MaxX = 2960.0, MaxY = 2000.0;
        const string HoleLayer = "WELROZO_LASER_HOLES", FabPartTag = "WELROZOFabPart", FabSawOwner = "WELROZOFabSawOwner", FabLink = "WELROZOFabSplitLink", FabBalFix = "WELROZOFabBalFix";
        internal const string DevelopedFixingLayer = "NORVARO-STRINGER-HOLES";

        /// <summary>
        /// Returns the side name from MirrorHelpers when the workflow data carries that attribute,
        /// otherwise the stored view value, and an empty string when neither exists.
        /// </summary>
        static string ViewCaption(Transaction tr, Entity e)
        {
            XElement pf = Workflow.Data(tr, e);
            if (pf != null && pf.Attribute(StringTable.pf()) != null)
                return MirrorHelpers.GetSideName(pf);
            string view = Workflow.Get(tr, e, "NorvaRomentView");
            return view ?? "";
        }

        static bool UphillLeft(Transaction tr, Entity e)
        {
            // Ordinal, case-sensitive suffix match on the caption.
            return ViewCaption(tr, e).EndsWith("UP HILL LHS", StringComparison.Ordinal);
        }

        static void StampView(Transaction tr, Entity source, Entity blank)
        {
            string v = ViewCaption(tr, source);
            // An empty caption is not written, so blanks from unlabelled outlines get no view
            // value.
            if (v != "") Persistence.Set(tr, blank, "NorvaRomentView", v);
        }

        static Polyline ViewedBlank(Polyline profile, double start, double end, bool uphillLeft, out List<Line> trims, out string reason)
        {
            // BuildBlank applies its start value to the minimum-X end, so for uphill-left views
            // the two allowances are swapped to land on the matching physical ends.
            return BuildBlank(profile, uphillLeft ? end : start, uphillLeft ? start : end, out trims, out reason);
        }

        static bool AskDouble(Editor ed, string message, double initial, out double value)
        {
            // Negative input is refused, and the default is shown in angle brackets and used on
            // Enter.
            PromptDoubleOptions o = new PromptDoubleOptions(StringTable.GetCachedString447() + message + "<" + initial.ToString() + ">:") { AllowNegative = false, DefaultValue = initial, UseDefaultValue = true };
            // PromptStatus.None means the user pressed Enter, which keeps the initial value.
            PromptDoubleResult r = ed.GetDouble(o); value = r.Status == PromptStatus.None ? initial : r.Value;
            // Cancel or any other status returns false, and the caller then aborts.
            return r.Status == PromptStatus.OK || r.Status == PromptStatus.None;
        }

        static bool AskAllowances(Editor ed, bool rolledDefault, out double start, out double end)
        {
            start = end = 0;
            string current = rolledDefault ? "R" : "S";
            PromptKeywordOptions k = new PromptKeywordOptions(StringTable.aef() + current + "]:", "Straight Rolled") { AllowNone = true };
            PromptResult kr = ed.GetKeywords(k);
            if (kr.Status != PromptStatus.OK && kr.Status != PromptStatus.None) return false;
            // Keeps the first letter of the chosen keyword, "S" or "R"; pressing Enter leaves the
            // current default.
            if (kr.Status == PromptStatus.OK) current = kr.StringResult.Substring(0, 1);
            // Rolled stringers default to 300 mm at each end and straight ones to zero.
            double def = current == "R" ? 300 : 0;
            // Short-circuits, so the end allowance is not asked for if the start prompt is
            // cancelled.
            return AskDouble(ed, "", def, out start) && AskDouble(ed, " mm", def, out end);
        }

        static bool FitsBed(Extents3d e)
        {
            double w = e.MaxPoint.X - e.MinPoint.X, h = e.MaxPoint.Y - e.MinPoint.Y;
            // Both orientations are tried with a 1e-6 tolerance; for example, a 2500 by 2960 part
            // fails as laid but fits when turned.
            return (w <= MaxX + 0.000001 && h <= MaxY + 0.000001) || (w <= MaxY + 0.000001 && h <= MaxX + 0.000001);
        }

        static string BedWarning(Extents3d e)
        {
            if (FitsBed(e)) return "";
            // Formats the actual width and height with the invariant culture so the decimal
            // separator does not depend on locale.
            return string.Format(CultureInfo.InvariantCulture, StringTable.aeh(), e.MaxPoint.X - e.MinPoint.X, e.MaxPoint.Y - e.MinPoint.Y);
        }

        static bool ConfirmOversize(string warning, string action)
        {
            // An empty warning skips the dialog; otherwise the default button is No, so only an
            // explicit Yes continues.
            return warning.Length == 0 || MessageBox.Show(warning + Environment.NewLine + action + StringTable.aeI(), StringTable.aei(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        static Polyline BuildBlank(Polyline source, double start, double end, out List<Line> trims, out string reason)
        {
            trims = new List<Line>();
            reason = "";
            // Validates the source before extension and the result after it; on failure the reason
            // is set and null returned.
            if (!ValidFlatOutline(source))
            {
                reason = StringTable.aeJ();
                return null;
            }
            Polyline extended;
            if (start > 0 || end > 0)
            {
                if (!TryExtendEnds(source, start, end, out extended, out reason)) return null;
            }
            else extended = (Polyline)source.Clone();
            if (!ValidFlatOutline(extended))
            {
                reason = StringTable.aej();
                // The clone is disposed here because the caller receives null and could not
                // release it.
                extended.Dispose();
                return null;
            }
            // Trim lines come from the source extents, so they mark where the unextended ends
            // were.
            Extents3d e = source.GeometricExtents;
            foreach (double x in new[] { e.MinPoint.X, e.MaxPoint.X })
            {
                // Only ends that actually receive an allowance get a trim; start pairs with
                // minimum X and end with maximum X.
                if (x == e.MinPoint.X ? start <= 0 : end <= 0) continue;
                List<double> ys = Enumerable.Range(0, source.NumberOfVertices).Select(i => source.GetPoint2dAt(i)).Where(p => Math.Abs(p.X - x) < 0.000001).Select(p => p.Y).ToList();
                // A trim is drawn only when exactly two vertices lie on that X, spanning from the
                // lower to the higher one.
                if (ys.Count == 2) trims.Add(new Line(new Point3d(x, ys.Min(), 0), new Point3d(x, ys.Max(), 0)));
            }
            return extended;
        }

        [CommandMethod("JSDFABSETTINGS", CommandFlags.Modal)]
        public void Settings()
        {
            // Needs a valid licence and an active document.
            if (!LicenseManager.CheckLicense()) return;
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null) return;
            using (Form dlg = FabDialog(StringTable.aeK(), 465, 220))
            {
                dlg.Controls.Add(new Label { Left = 16, Top = 16, Width = 435, Height = 40, Text = StringTable.aek() });
                CheckBox cleats = new CheckBox { Left = 16, Top = 64, Width = 430, Text = StringTable.aeL(), Checked = etchCleats };
                CheckBox steel = new CheckBox { Left = 16, Top = 99, Width = 430, Text = StringTable.ael(), Checked = etchSteelTreads };
                dlg.Controls.Add(cleats); dlg.Controls.Add(steel);
                Button ok = FabButton(dlg, StringTable.GetCachedString608(), 225, 165, 100), cancel = FabButton(dlg, StringTable.GetString318(), 337, 165, 100);
                ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                // The checkbox values are applied to the flags only when the dialog closes with
                // OK.
                if (ShowFabDialog(dlg, StringTable.aeM(), ok, cancel, false, null, null, null) != DialogResult.OK) return;
                etchCleats = cleats.Checked; etchSteelTreads = steel.Checked;
            }
        }

        /// <summary>
        /// One clipping pass of a closed polygon against the vertical line at x, keeping the
        /// greater or lesser side; fewer than three points gives an empty list.
        /// </summary>
        static List<Point2d> ClipX(List<Point2d> input, double x, bool keepGreater)
        {
            List<Point2d> output = new List<Point2d>();
            if (input.Count < 3) return output;
            for (int i = 0; i < input.Count; i++)
            {
                Point2d a = input[i], b = input[(i + 1) % input.Count];
                // The small tolerance counts points lying on the cut line as kept.
                bool a1 = keepGreater ? a.X >= x - 0.0000001 : a.X <= x + 0.0000001;
                bool b1 = keepGreater ? b.X >= x - 0.0000001 : b.X <= x + 0.0000001;
                // Both ends kept adds b; leaving the kept side adds the crossing point; entering
                // adds the crossing and then b; both outside adds nothing.
                if (a1 && b1) output.Add(b);
                else if (a1 && !b1) { double t = (x - a.X) / (b.X - a.X); output.Add(new Point2d(x, a.Y + t * (b.Y - a.Y))); }
                else if (!a1 && b1) { double t = (x - a.X) / (b.X - a.X); output.Add(new Point2d(x, a.Y + t * (b.Y - a.Y))); output.Add(b); }
            }
            List<Point2d> clean = new List<Point2d>();
            // Drops consecutive points closer than 1e-5, then a last point that repeats the first.
            foreach (Point2d p in output) if (clean.Count == 0 || clean[clean.Count - 1].GetDistanceTo(p) > 0.00001) clean.Add(p);
            if (clean.Count > 1 && clean[0].GetDistanceTo(clean[clean.Count - 1]) <= 0.00001) clean.RemoveAt(clean.Count - 1);
            return clean;
        }

        static double Area(List<Point2d> p)
        {
            double s = 0;
            // Shoelace sum. For the square (0,0),(2,0),(2,2),(0,2) the terms are 0, 4, 4 and 0, so
            // the area is 8 × 0.5 = 4.
            for (int i = 0; i < p.Count; i++) { Point2d a = p[i], b = p[(i + 1) % p.Count]; s += a.X * b.Y - b.X * a.Y; }
            return Math.Abs(s) * 0.5;
        }

        static bool TryExtendEnds(Polyline source, double start, double end, out Polyline result, out string reason)
        {
            result = null; reason = "";
            List<Point2d> pts = Enumerable.Range(0, source.NumberOfVertices).Select(i => source.GetPoint2dAt(i)).ToList();
            double lo = pts.Min(p => p.X), hi = pts.Max(p => p.X); Extents3d e = source.GeometricExtents;
            // Fails when the outline is narrower than 1 or when arc segments bulge past the
            // outermost vertices.
            if (hi - lo < 1 || e.MinPoint.X < lo - 0.000001 || e.MaxPoint.X > hi + 0.000001) { reason = StringTable.aem(); return false; }
            List<Point2d> a = pts.Where(p => Math.Abs(p.X - lo) < 0.000001).ToList(), b = pts.Where(p => Math.Abs(p.X - hi) < 0.000001).ToList();
            // Slope between the average Y at each end. For example, averages of 100 and 600 over a
            // width of 1000 give 0.5, so a 300 allowance raises the new end by 150.
            double slope = (b.Average(p => p.Y) - a.Average(p => p.Y)) / (hi - lo);
            List<Tuple<int, double>> ops = new List<Tuple<int, double>>();
            // The start offset is negated so the minimum-X end moves left.
            foreach (Tuple<double, double, List<Point2d>> side in new[] { Tuple.Create(lo, -start, a), Tuple.Create(hi, end, b) })
            {
                if (side.Item2 == 0) continue;
                int index = -1;
                for (int i = 0; i < pts.Count; i++)
                {
                    Point2d p = pts[i], n = pts[(i + 1) % pts.Count];
                    // Finds the first vertex whose segment to the next vertex is a vertical edge
                    // lying on that end's X.
                    if (Math.Abs(p.X - side.Item1) < 0.000001 && Math.Abs(n.X - side.Item1) < 0.000001 && Math.Abs(p.Y - n.Y) > 0.000001) { index = i; break; }
                }
                // Requires exactly two vertices on the end, a vertical edge found there, and a
                // straight (zero-bulge) segment.
                if (side.Item3.Count != 2 || index < 0 || Math.Abs(source.GetBulgeAt(index)) > 1e-9) { reason = StringTable.aeN(); return false; }
                ops.Add(Tuple.Create(index, side.Item2));
            }
            result = (Polyline)source.Clone();
            // Processing the higher index first keeps the lower index valid, because inserting
            // vertices shifts every later index.
            foreach (Tuple<int, double> op in ops.OrderByDescending(x => x.Item1))
            {
                int i = op.Item1; double offset = op.Item2, height = offset * slope;
                Point2d p = pts[i], n = pts[(i + 1) % pts.Count];
                // Two vertices are inserted between i and i+1, so the outline runs out along the
                // slope, down the moved vertical edge, and back.
                result.AddVertexAt(i + 1, new Point2d(p.X + offset, p.Y + height), 0, 0, 0);
                result.AddVertexAt(i + 2, new Point2d(n.X + offset, n.Y + height), 0, 0, 0);
            }
            return true;
        }

        [CommandMethod("JSDFABEXTEND", CommandFlags.Modal)]
        public void Extend()
        {
            if (!LicenseManager.CheckLicense()) return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            PromptEntityOptions po = new PromptEntityOptions(StringTable.aen()); po.SetRejectMessage(StringTable.aeO()); po.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult per = ed.GetEntity(po); if (per.Status != PromptStatus.OK) return;
            double start, end; if (!AskAllowances(ed, false, out start, out end)) return;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Outlines already on the blank layer are rejected.
                Polyline source = (Polyline)tr.GetObject(per.ObjectId, OpenMode.ForRead); if (source.Layer == StringTable.sj()) { ed.WriteMessage(StringTable.aeo()); return; }
                List<Line> trims; string reason; Polyline blank = ViewedBlank(source, start, end, UphillLeft(tr, source), out trims, out reason);
                if (blank == null) { ed.WriteMessage(StringTable.aeP() + reason); return; }
                // If the oversize prompt is declined, the blank and trims were never added to the
                // database and are disposed here.
                if (!ConfirmOversize(BedWarning(blank.GeometricExtents), StringTable.aep()))
                {
                    blank.Dispose();
                    foreach (Line trim in trims) trim.Dispose();
                    return;
                }
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                EnsureLayer(tr, doc.Database, StringTable.sj()); EnsureLayer(tr, doc.Database, StringTable.si());
                // Shifts the blank so its top sits 250 below the source's bottom; the same matrix
                // keeps the trims aligned with it.
                Matrix3d move = Matrix3d.Displacement(new Vector3d(0, source.GeometricExtents.MinPoint.Y - blank.GeometricExtents.MaxPoint.Y - 250, 0));
                blank.TransformBy(move); space.AppendEntity(blank); tr.AddNewlyCreatedDBObject(blank, true); blank.Layer = StringTable.sj();
                StampView(tr, source, blank);
                foreach (Line trim in trims)
                {
                    trim.TransformBy(move); space.AppendEntity(trim); tr.AddNewlyCreatedDBObject(trim, true); trim.Layer = StringTable.si(); trim.ColorIndex = 4;
                }
                tr.Commit(); ed.WriteMessage(StringTable.aeQ() + start.ToString() + StringTable.aeq() + end.ToString() + StringTable.aeR());
            }
        }

        /// <summary>
        /// Collects the Y values where the outline meets x, both at vertices on x and where edges
        /// cross it; with no hits, the whole outline height is used.
        /// </summary>
        static Line SplitGuide(List<Point2d> pts, double x)
        {
            List<double> ys = new List<double>();
            for (int i = 0; i < pts.Count; i++)
            {
                Point2d a = pts[i], b = pts[(i + 1) % pts.Count];
                if (Math.Abs(a.X - x) < 0.0000001) ys.Add(a.Y);
                if ((a.X < x && b.X > x) || (b.X < x && a.X > x)) ys.Add(a.Y + (x - a.X) * (b.Y - a.Y) / (b.X - a.X));
            }
            double min = ys.Count > 0 ? ys.Min() : pts.Min(p => p.Y), max = ys.Count > 0 ? ys.Max() : pts.Max(p => p.Y);
            // The margin is 15% of the span, but never less than 30. For a span of 100 to 500 it
            // is 60, giving a guide from 40 to 560.
            double margin = Math.Max(30, (max - min) * 0.15);
            Line l = new Line(new Point3d(x, min - margin, 0), new Point3d(x, max + margin, 0));
            l.ColorIndex = 4; return l;
        }

        static List<double> RequiredSplits(Database db, Transaction tr, Polyline source)
        {
            List<double> output = new List<double>();
            // Outlines on either of these layers never get splits.
            if (source.Layer == StringTable.sk() || source.Layer == StringTable.sj()) return output;
            Extents3d e = source.GeometricExtents;
            XElement data = Workflow.Data(tr, source);
            if (data != null && data.Name == StringTable.GetCachedString549())
            {
                // Break positions come from the first item of each tuple in the workflow model,
                // and the model is disposed after reading.
                using (Model model = Workflow.ReadModel(db, data)) output.AddRange(LivePathExtensions.Breaks(model).Select(b => b.Item1));
            }
            else
            {
                // Without model data, every entity in the same owner block record is scanned for
                // split lines.
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(source.OwnerId, OpenMode.ForRead))
                {
                    Line line = tr.GetObject(id, OpenMode.ForRead) as Line;
                    if (line == null || line.Layer != StringTable.sB()) continue;
                    Point3d a = line.StartPoint, b = line.EndPoint;
                    // Only vertical lines lying flat in the XY plane count.
                    if (Math.Abs(a.X - b.X) > 0.000001 || Math.Abs(a.Z) > 0.000001 || Math.Abs(b.Z) > 0.000001) continue;
                    // A line counts only if it spans the outline's full height.
                    if (Math.Min(a.Y, b.Y) > e.MinPoint.Y + 0.000001 || Math.Max(a.Y, b.Y) < e.MaxPoint.Y - 0.000001) continue;
                    output.Add(a.X);
                }
            }
            List<double> splits = new List<double>();
            foreach (double x in output.OrderBy(x => x))
                if (x > e.MinPoint.X + 0.01 && x < e.MaxPoint.X - 0.01 && (splits.Count == 0 || x - splits.Last() > 0.01)) splits.Add(x);
            return splits;
        }
    }
}
