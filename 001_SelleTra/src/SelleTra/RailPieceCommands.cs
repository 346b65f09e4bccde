/*
 * An AutoCAD command that lets the user add, remove, clear or auto-place split stations (X
 * positions) along one of up to three rail centre lines of a picked set, then writes the station
 * list back into the set's XML and emits it again. Run picks the set and keeps only the keys its
 * configuration enables. It then shows a settings dialog and branches on the chosen action. The
 * helpers read stored stations, work out visible spans, clip vertex lists and build vertical guide
 * lines at stations. Stations are stored under one container element, with one record per key, and
 * each record is rewritten sorted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.FieldReset;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Licensing;
using Stairs;
using UiText;
using CadDatabase = Autodesk.AutoCAD.DatabaseServices.Database;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using MdiApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Point2d = Autodesk.AutoCAD.Geometry.Point2d;
using TransientManager = Autodesk.AutoCAD.GraphicsInterface.TransientManager;

namespace SelleTra
{
    public sealed class RailPieceCommands
    {
        /// <summary>
        /// Keys and Names are parallel arrays: Names[i] is the label shown for Keys[i], found
        /// through Array.IndexOf when the dialog is filled.
        /// </summary>
        static readonly string[] Keys = new[] { StringTable.GetString896(), StringTable.GetString1056(), StringTable.GetString1057() };
        static readonly string[] Names = new[] { StringTable.Kk(), StringTable.KK(), StringTable.Kj() };
        /// <summary>
        /// The second and third keys map to their own enabling attribute; any other key reads an
        /// attribute named like the first key. A missing attribute counts as enabled.
        /// </summary>
        internal static bool Enabled(System.Xml.Linq.XElement c, String key) { return Workflow.ReadBool(c, key == StringTable.GetString1056() ? StringTable.GetString879() : key == StringTable.GetString1057() ? StringTable.GetString881() : StringTable.GetString896(), true); }
        /// <summary>
        /// Returns the first record in the container whose identifying attribute equals key, or
        /// null when the container or the record is missing.
        /// </summary>
        static System.Xml.Linq.XElement Record(System.Xml.Linq.XElement set, String key) { var p = set.Element(StringTable.vY()); return p != null ? p.Elements(StringTable.yL()).FirstOrDefault(g => (string)g.Attribute(StringTable.GetString17()) == key) : null; }
        /// <summary>
        /// A station element without its value attribute reads as 0. The result is sorted
        /// ascending, and is empty when no record exists.
        /// </summary>
        internal static double[] Stations(System.Xml.Linq.XElement set, String key) { var p = Record(set, key); return p != null ? p.Elements(StringTable.yl()).Select(g => Workflow.ReadDouble(g, StringTable.GetString980(), 0d)).OrderBy(g => g).ToArray() : new double[0]; }
        internal static double[] Active(List<NorvaRo.RailVertex> v, double[] saved, IEnumerable<double[]> visible) { return saved.Where(x => visible.Any(g => RangeSplitter.IsStrictlyInside(x, g)) && !VerticalAt(v, x)).ToArray(); }
        /// <summary>
        /// True when some consecutive vertex pair has X values within 0.002 of each other and x is
        /// within 0.002 of the first one. For example, vertices at 100 and 100.001 with x =
        /// 100.0015 count as vertical.
        /// </summary>
        static bool VerticalAt(List<NorvaRo.RailVertex> v, double x) { return v.Zip(v.Skip(1), (g, h) => Math.Abs(g.Point.X - h.Point.X) < 0.002 && Math.Abs(g.Point.X - x) < 0.002).Any(g => g); }
        /// <summary>
        /// Uses the X of the first and last vertex, not the min and max, and needs a non-empty
        /// list.
        /// </summary>
        internal static double[] Span(List<NorvaRo.RailVertex> v) { return new[] { v[0].Point.X, v.Last().Point.X }; }
        /// <summary>
        /// Each cut gets a vertical line at the set's origin plus x. It spans the centre line
        /// height minus or plus half the profile depth and a further 12. Each line gets a matching
        /// entry in the parallel layer list. With no cuts, no polyline is built.
        /// </summary>
        internal static void Guides(System.Xml.Linq.XElement set, String key, List<NorvaRo.RailVertex> v, IEnumerable<double> cuts, List<Entity> items, List<string> layers) {
            if (!cuts.Any()) return;
            double depth = RailProfiles.Depth(set.Element(StringTable.GetString878()), key);
            using (var p = Workflow.Poly(v, 0, 0)) foreach (double x in cuts) {
                Point3d c = At(p, x);
                double originX = Workflow.ReadDouble(set, StringTable.GetString65(), 0), originY = Workflow.ReadDouble(set, StringTable.GetString66(), 0);
                Entity item = new Line(new Point3d(originX + x, originY + c.Y - depth / 2 - 12, 0), new Point3d(originX + x, originY + c.Y + depth / 2 + 12, 0)) { ColorIndex = 4 };
                items.Add(item); layers.Add(StringTable.me() + key.ToUpperInvariant() + StringTable.pF());
            }
        }
        internal static Point3d At(Polyline p, double x) { return p.GetPointAtParameter(Parameter(p, x)); }
        /// <summary>
        /// Clamps to the end parameters within 1e-7. Otherwise it finds the segment that contains
        /// x, skipping segments under 1e-8 wide, and snaps to a vertex when x is that close. X must
        /// not decrease by more than .001 along the polyline, or it throws. Inside a segment, 45
        /// halvings of the parameter interval narrow it to about 2.8e-14. This relies on X rising
        /// steadily across the segment. When no segment holds x, it throws.
        /// </summary>
        static double Parameter(Polyline p, double x) {
            int last = p.NumberOfVertices - 1;
            if (x <= p.GetPoint2dAt(0).X + 1e-7) return 0;
            if (x >= p.GetPoint2dAt(last).X - 1e-7) return last;
            for (int i = 0; i < last; i++) {
                double ax = p.GetPoint2dAt(i).X, bx = p.GetPoint2dAt(i + 1).X;
                if (bx < ax - .001) throw new ArgumentException(StringTable.yM());
                if (x < ax - 1e-6 || x > bx + 1e-6 || bx - ax < 1e-8) continue;
                if (Math.Abs(x - ax) < 1e-7) return i; if (Math.Abs(x - bx) < 1e-7) return i + 1;
                double low = i, high = i + 1;
                for (int n = 0; n < 45; n++) { double mid = (low + high) / 2; if (p.GetPointAtParameter(mid).X < x) low = mid; else high = mid; }
                return (low + high) / 2;
            }
            throw new ArgumentException(StringTable.ym());
        }
        /// <summary>
        /// Returns the vertices between X a and b. It throws when b does not map past a. A bulge is
        /// the tangent of a quarter of the arc's included angle, so taking only part of a segment
        /// scales the arctangent linearly. For example, bulge 1 (a semicircle) cut to half gives
        /// tan(π/8) ≈ 0.414. The final vertex is placed at b and gets no bulge set.
        /// </summary>
        internal static List<NorvaRo.RailVertex> Clip(List<NorvaRo.RailVertex> v, double a, double b) {
            using (var p = Workflow.Poly(v, 0, 0)) {
                double start = Parameter(p, a), end = Parameter(p, b);
                if (end - start < 1e-8) throw new ArgumentException(StringTable.yN());
                var r = new List<NorvaRo.RailVertex>();
                for (int i = (int)Math.Floor(start); i < end - 1e-8; i++) { double s = Math.Max(start, i), t = Math.Min(end, i + 1); var q = p.GetPointAtParameter(s); r.Add(new NorvaRo.RailVertex { Point = new Point2d(q.X, q.Y), Bulge = Math.Tan(Math.Atan(p.GetBulgeAt(i)) * (t - s)) }); }
                var e = p.GetPointAtParameter(end);
                r.Add(new NorvaRo.RailVertex { Point = new Point2d(e.X, e.Y) });
                return r;
            }
        }
        /// <summary>
        /// The computed centre line is replaced by a manual edit polyline when one is stored. For
        /// the third key with a bottom landing, stored edits are ignored. The manual polyline is
        /// disposed in finally even if copying its vertices throws.
        /// </summary>
        internal static List<NorvaRo.RailVertex> Centre(CadDatabase db, Model m, System.Xml.Linq.XElement set, string key) {
            var v = RailProfiles.Centre(db, m, set, key, false);
            var manual = key == StringTable.GetString1057() && LandingSections.HasBottomLanding(set.Element(StringTable.GetString878())) ? null : DevelopmentEdits.Read(set, StringTable.me() + key.ToUpperInvariant() + StringTable.pE(), m.Plan.Length);
            try { if (manual != null) v = Enumerable.Range(0, manual.NumberOfVertices).Select(g => new NorvaRo.RailVertex { Point = manual.GetPoint2dAt(g), Bulge = manual.GetBulgeAt(g) }).ToList(); } finally { manual?.Dispose(); }
            return v;
        }
        /// <summary>
        /// Lazily yields pairs of vertex list and X range. When HandrailDesign.Needs holds for the
        /// first key, each design path comes with its own full span. For the third key, the centre
        /// span is intersected with each RailSplits range, and only overlaps longer than 0.001 are
        /// kept. For example, span 0..4000 with range 3500..5000 gives 3500..4000. Otherwise one
        /// range is yielded, clamped to 0..plan length.
        /// </summary>
        internal static IEnumerable<Tuple<List<NorvaRo.RailVertex>, double[]>> Visible(CadDatabase db, Model m, System.Xml.Linq.XElement set, string key) {
            if (key == StringTable.GetString896() && HandrailDesign.Needs(set)) foreach (var path in HandrailDesign.Paths(m, set)) yield return Tuple.Create(path.Vertices, Span(path.Vertices));
            else { var v = Centre(db, m, set, key); if (key == StringTable.GetString1057()) foreach (var range in RailSplits.Ranges(db, m, set)) { double span1 = Span(v)[0], start = Math.Max(span1, range[0]), end = Math.Min(Span(v)[1], range[1]); if (end - start > 0.001) yield return Tuple.Create(v, new[] { start, end }); }
                else yield return Tuple.Create(v, new[] { Math.Max(0, v[0].Point.X), Math.Min(m.Plan.Length, v.Last().Point.X) }); }
        }

        /// <summary>
        /// Any exception raised after the document is found is caught at the end and reported as an
        /// editor message, so nothing propagates to AutoCAD.
        /// </summary>
        [CommandMethod("JSDSPLITRAILS", CommandFlags.UsePickSet)] public void Run() {
            if (!LicenseManager.CheckLicense()) return;
            var doc = MdiApplication.DocumentManager.MdiActiveDocument; if (doc == null) return;
            CadDatabase db = doc.Database; var ed = doc.Editor;
            try {
                var set = Workflow.Pick(false, StringTable.yn()); if (set == null) return;
                var c = set.Element(StringTable.GetString878()); if (set.Name != StringTable.GetCachedString549() || c == null) throw new ArgumentException(StringTable.yO());
                string[] keys = Keys.Where(key => Enabled(c, key)).ToArray(); if (keys.Length == 0) throw new ArgumentException(StringTable.yo());
                string key; int choice; double decimals, gap;
                using (var form = new SettingsForm(StringTable.yP(), false)) {
                    // Each rail label shows how many stations are stored for that key. The second
                    // list holds the five actions, selected by index 0 to 4 below. Both numbers
                    // default to 300 within 0..10000.
                    var page = form.Tab(StringTable.yp()); form.AddChoice(page, StringTable.yQ(), keys.Select(g => Names[Array.IndexOf(Keys, g)] + StringTable.uL() + Stations(set, g).Length + StringTable.aQF()).ToArray(), 0, 18); form.AddChoice(page, StringTable.KY(), new[] { StringTable.yq(), StringTable.yR(), StringTable.yr(), StringTable.yS(), StringTable.ys() }, 0, 65); form.AddNumber(page, StringTable.GetCachedString693(), StringTable.yT(), 300, 0, 10000, 125); form.AddNumber(page, StringTable.GetCachedString694(), StringTable.yt(), 300, 0, 10000, 175); form.Help(page, StringTable.yU(), 235); ((System.Windows.Forms.Button)form.AcceptButton).Text = StringTable.yu();
                    if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK) return;
                    // The rail SelectedIndex points into the filtered keys array, not into Keys.
                    key = keys[form.Choices[StringTable.yQ()].SelectedIndex]; choice = form.Choices[StringTable.KY()].SelectedIndex; decimals = (double)form.Numbers[StringTable.GetCachedString693()].Value; gap = (double)form.Numbers[StringTable.GetCachedString694()].Value;
                }
                using (var m = Workflow.ReadModel(db, set)) {
                    // Action 3 hands off to RailBlankBuilder and returns without changing any
                    // stored stations.
                    if (choice == 3) { RailBlankBuilder.GenerateRailPieces(doc, m, set, key, decimals, gap); return; }
                    var stations = Stations(set, key).ToList();
                    // Action 2 clears all stations, or returns early when none exist. Action 1
                    // converts the picked point to WCS, undoes the mirror offset, and removes the
                    // nearest station unless it is more than 10 away. With stations 500 and 1200,
                    // a pick at 1195 removes 1200 and a pick at 1250 throws. Action 4 adds each
                    // distinct break X that lies in a visible, non-vertical span and is not within
                    // .01 of an existing station.
                    if (choice == 2) { if (stations.Count == 0) return; stations.Clear(); }
                    else if (choice == 1) { if (stations.Count == 0) { ed.WriteMessage(StringTable.yV()); return; } var res = ed.GetPoint(StringTable.yv()); if (res.Status != PromptStatus.OK) return; double x = MirrorHelpers.ReverseOffset(set, res.Value.TransformBy(ed.CurrentUserCoordinateSystem).X); double target = stations.OrderBy(g => Math.Abs(x - g)).First(); if (Math.Abs(x - target) > 10) throw new ArgumentException(StringTable.yW()); stations.Remove(target); }
                    else if (choice == 4) { var visible = Visible(db, m, set, key).ToList(); var breaks = LivePathExtensions.Breaks(m).Select(g => g.Item1).Where(x => visible.Any(span => RangeSplitter.IsStrictlyInside(x, span.Item2) && !VerticalAt(span.Item1, x)) && !stations.Any(g => Math.Abs(x - g) < .01)).Distinct().ToArray(); if (breaks.Length == 0) { ed.WriteMessage(StringTable.yw()); return; } stations.AddRange(breaks); }
                    else { var visibleSpans = Visible(db, m, set, key).ToList(); int stored = 0; var markers = new List<Entity>(); var ids = new IntegerCollection(); var transient = TransientManager.CurrentTransientManager;
                        // Action 0 picks points until Enter gives None. Cancel or any other status
                        // returns without saving. An accepted X must lie in a visible,
                        // non-vertical span and be at least .01 from stored and newly added
                        // stations. Preview guides are shown as transient graphics; only those
                        // that were added are tracked, and finally erases and disposes them on
                        // every exit.
                        try { while (true) { var res = ed.GetPoint(new PromptPointOptions(StringTable.yX()) { AllowNone = true }); if (res.Status == PromptStatus.Cancel) return; if (res.Status == PromptStatus.None) break; if (res.Status != PromptStatus.OK) return; double x = MirrorHelpers.ReverseOffset(set, res.Value.TransformBy(ed.CurrentUserCoordinateSystem).X);
                                if (!visibleSpans.Any(span => RangeSplitter.IsStrictlyInside(x, span.Item2) && !VerticalAt(span.Item1, x)) || stations.Any(g => Math.Abs(x - g) < .01)) ed.WriteMessage(StringTable.yx());
                                else { var span = visibleSpans.First(g => RangeSplitter.IsStrictlyInside(x, g.Item2) && !VerticalAt(g.Item1, x)); var preview = new List<Entity>(); Guides(set, key, span.Item1, new[] { x }, preview, new List<string>()); foreach (var g in preview) { if (transient.AddTransient(g, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectShortTerm, 128, ids)) markers.Add(g); else g.Dispose(); } ed.UpdateScreen(); stations.Add(x); stored++; ed.WriteMessage(StringTable.yY() + x.ToString(StringTable.GetString346(), CultureInfo.InvariantCulture) + StringTable.GetCachedString674()); }
                        }
                        } finally { foreach (var g in markers) { transient.EraseTransient(g, ids); g.Dispose(); } }
                        // If no point was accepted, nothing is written back.
                        if (stored == 0) return; }
                    // The container is created on demand.
                    var p = set.Element(StringTable.vY()); if (p == null) { p = new System.Xml.Linq.XElement(StringTable.vY()); set.Add(p); }
                    // The old record is removed and rebuilt, so the new list fully replaces it. An
                    // empty list leaves no record for this key.
                    var old = Record(set, key); if (old != null) old.Remove();
                    if (stations.Count > 0) p.Add(new System.Xml.Linq.XElement(StringTable.yL(), new System.Xml.Linq.XAttribute(StringTable.GetString17(), key), stations.OrderBy(g => g).Select(g => new System.Xml.Linq.XElement(StringTable.yl(), new System.Xml.Linq.XAttribute(StringTable.GetString980(), g)))));
                    // If no key has a record left, the container is dropped. The set is then
                    // emitted to the drawing, the view is regenerated, and the final station count
                    // is reported.
                    if (!p.HasElements) p.Remove(); Workflow.Emit(db, set); ed.Regen(); ed.WriteMessage(StringTable.yy() + stations.Count + StringTable.GetString113());
                }
            } catch (System.Exception e) { ed.WriteMessage(StringTable.yZ() + e.Message); }
        }
    }
}
