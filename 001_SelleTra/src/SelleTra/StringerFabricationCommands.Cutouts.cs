/*
 * Builds two tabs of a fabrication setup dialog and the geometry and solid-cutting logic behind
 * fabrication cutouts. The tab controls write straight into a shared FabricationSetup and repaint
 * a preview control on every change. Plane helpers test points against polygons, clip segments to
 * them, and check containment and overlap of flat circle or closed-polyline cutouts. Cutouts are
 * stored as XML offsets from a stringer origin, and CutLiveHoles validates each one before
 * subtracting an opening solid from the matching solids. The JSDFABCUTOUTS command collects a
 * fabrication polyline and cutout entities, then runs the rebuild with live updates suspended.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Licensing;
using UiText;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace SelleTra;

public partial class StringerFabricationCommands {
   /// <summary>
   /// Index 0 builds the start row and index 1 the end row, 44 px apart (tops 65 and 109); each
   /// input starts at 300 within 0..2960.
   /// </summary>
   static TabPage SplitExtensions(FabricationSetup setup, Control preview) {
      var page = new TabPage(StringTable.ExtensionsTab()) { BackColor = Color.White };
      page.Controls.Add(new Label { Left = 16, Top = 20, Width = 440, Text = StringTable.ExtensionsPrompt() });
      for (var index = 0; index < 2; index++) {
         var start = index == 0;
         var top = 65 + index * 44;
         page.Controls.Add(new Label { Left = 16, Top = top + 4, Width = 235, Text = start ? StringTable.StartPlanExtension() : StringTable.EndPlanExtension() });
         var input = new NumericUpDown {
            Left = 255, Top = top, Width = 125, Minimum = 0, Maximum = 2960, DecimalPlaces = 2, Value = 300m
         };
         page.Controls.Add(input);
         // Both start and input are declared inside the loop, so each handler writes only its own
         // extension field.
         input.ValueChanged += (_, _) => { if (start) setup.Start = (double)input.Value; else setup.End = (double)input.Value; preview.Invalidate(); };
      }
      // Setting an initial Value does not raise ValueChanged, so setup is set to 300 here to match
      // the controls; Override is switched on every time this page is built.
      setup.Start = setup.End = 300.0;
      setup.Override = true;
      page.Controls.Add(new Label { Left = 16, Top = 163, Width = 440, Height = 58, Text = StringTable.ExtensionsHelp() });
      return page;
   }

   /// <summary>
   /// The EtchingContext carries the controls, editor and form to the pick handlers; each checkbox
   /// mirrors its state into a setup flag and repaints the preview.
   /// </summary>
   static TabPage SplitEtchings(Editor ed, Form form, FabricationSetup setup, Control preview) {
      var context = new EtchingContext { setup = setup, preview = preview, Editor = ed, form = form };
      var page = new TabPage(StringTable.EtchingsTab()) { BackColor = Color.White };
      var treads = context.treads = new CheckBox { Left = 16, Top = 20, Width = 440, Text = StringTable.IncludePurlinTreads() };
      var cleats = context.cleats = new CheckBox { Left = 16, Top = 64, Width = 275, Text = StringTable.IncludeFixingCleats() };
      var manual = context.manual = new CheckBox { Left = 16, Top = 108, Width = 275, Text = StringTable.OtherPurlinParts() };
      page.Controls.Add(treads);
      page.Controls.Add(cleats);
      page.Controls.Add(manual);
      treads.CheckedChanged += (_, _) => { setup.Treads = treads.Checked; preview.Invalidate(); };
      cleats.CheckedChanged += (_, _) => { setup.Cleats = cleats.Checked; preview.Invalidate(); };
      manual.CheckedChanged += (_, _) => { setup.Manual = manual.Checked; preview.Invalidate(); };
      // Index 0 builds the cleat-curve picker beside the cleats checkbox and index 1 the
      // other-etchings picker beside the manual checkbox; each gets its own handler with its
      // isCleat flag.
      for (var index = 0; index < 2; index++) {
         var cleat = index == 0;
         var button = new Button { Left = 294, Top = 59 + 44 * index, Width = 145, Height = 30, Text = cleat ? StringTable.PickCleatCurves() : StringTable.PickOtherEtchings() };
         page.Controls.Add(button);
         button.Click += new CleatPickHandler { Options = context, isCleat = cleat, button = button }.OnPickClick;
      }
      var holes = context.holes = new CheckBox { Left = 16, Top = 152, Width = 275, Text = StringTable.ManualCutoutCurves() };
      var pickHoles = context.pickHoles = new Button { Left = 294, Top = 147, Width = 145, Height = 30, Text = StringTable.PickManualCutout() };
      // Manual cutout controls are hidden for linked setups, whose label instead reports
      // SavedCuts.Count between a prefix and suffix.
      page.Controls.Add(holes); page.Controls.Add(pickHoles); holes.Visible = pickHoles.Visible = !setup.Linked;
      holes.CheckedChanged += (_, _) => { setup.Holes = holes.Checked; preview.Invalidate(); };
      pickHoles.Click += context.OnPickHoles;
      page.Controls.Add(new Label { Left = 16, Top = 193, Width = 440, Height = 65, Text = setup.Linked ? StringTable.LinkedCutoutsSummaryPrefix() + setup.SavedCuts.Count + StringTable.LinkedCutoutsSummarySuffix() : StringTable.DirectCutoutsSummary() });
      return page;
   }

   /// <summary>
   /// Z component of the 2D cross product: zero means parallel or collinear, e.g. (1,0)×(0,1)=1.
   /// </summary>
   static double Cross(double ax, double ay, double bx, double by) => ax * by - ay * bx;

   /// <summary>
   /// Even-odd ray cast towards +X; the last vertex pairs with the first, so the polygon is treated
   /// as closed, and an empty list gives false.
   /// </summary>
   static bool InsideFab(IList<Point2d> poly, double x, double y) {
      var inside = false;
      for (var i = 0; i < poly.Count; i++) {
         var previous = poly[(i + poly.Count - 1) % poly.Count];
         var current = poly[i];
         // A point collinear with an edge (within 1E-6) and inside its bounding box (1E-7 slack)
         // counts as inside at once.
         if (Math.Abs(Cross(current.X - previous.X, current.Y - previous.Y, x - previous.X, y - previous.Y)) < 1E-6 && x >= Math.Min(previous.X, current.X) - 1E-7 && x <= Math.Max(previous.X, current.X) + 1E-7 && y >= Math.Min(previous.Y, current.Y) - 1E-7 && y <= Math.Max(previous.Y, current.Y) + 1E-7) return true;
         // The half-open straddle test keeps a shared vertex from toggling twice, and it ensures
         // the two Y values differ, so the division is defined. Square (0,0),(2,0),(2,2),(0,2)
         // with point (1,1): only edge x=2 crosses to the right, so the result is inside.
         if (previous.Y > y != current.Y > y && x < previous.X + (current.X - previous.X) * (y - previous.Y) / (current.Y - previous.Y)) inside = !inside;
      }
      return inside;
   }

   /// <summary>
   /// Collects the parameters t along a→b where the segment meets polygon edges, sorts them, and
   /// yields only the pieces whose midpoint lies inside.
   /// </summary>
   static IEnumerable<Line> ClipEtch(IList<Point2d> poly, Point3d a, Point3d b) {
      var points = new List<double> { 0, 1 };
      for (var i = 0; i < poly.Count; i++) {
         var current = poly[(i + 1) % poly.Count];
         var previous = poly[i];
         var denominator = Cross(b.X - a.X, b.Y - a.Y, current.X - previous.X, current.Y - previous.Y);
         // Parallel edges are skipped, so collinear overlaps add no break points; the midpoint
         // test still decides those pieces.
         if (Math.Abs(denominator) > 1E-9) {
            var cut = Cross(previous.X - a.X, previous.Y - a.Y, current.X - previous.X, current.Y - previous.Y) / denominator;
            var other = Cross(previous.X - a.X, previous.Y - a.Y, b.X - a.X, b.Y - a.Y) / denominator;
            // Here t must be strictly inside (0,1) because 0 and 1 are already listed, while the
            // edge parameter is inclusive so vertex hits count. For a=(-1,1), b=(3,1) on a 2×2
            // square at the origin, the hits are t=0.25 and 0.75, and only the (0,1)-(2,1) piece
            // is yielded.
            if (cut > 1E-6 && cut < 1 - 1E-6 && other >= -1E-6 && other <= 1 + 1E-6) points.Add(cut);
         }
      }
      points.Sort();
      for (var i = 0; i + 1 < points.Count; i++) {
         // Skips near-duplicate parameters, such as a vertex hit reported by both adjacent edges.
         if (points[i + 1] - points[i] < 1E-6) continue;
         var p1 = a + (b - a) * points[i];
         var p2 = a + (b - a) * points[i + 1];
         if (InsideFab(poly, (p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2)) yield return new Line(p1, p2);
      }
   }

   /// <summary>
   /// Needs a flat +Z circle at z=0 whose centre is inside and whose clearance exceeds
   /// radius+0.001; a radius of 5 with the nearest edge 5.0005 away fails.
   /// </summary>
   static bool ContainsHole(Polyline outline, Circle hole)
      => Math.Abs(hole.Center.Z) <= 1E-6 && IsPositiveZNormal(hole.Normal) && hole.Radius > 0 && InsideFab(PreviewPoints(outline), hole.Center.X, hole.Center.Y) && outline.GetClosestPointTo(hole.Center, false).DistanceTo(hole.Center) > hole.Radius + .001;

   /// <summary>
   /// Only circles and closed polylines of three or more vertices lying in z=0 and facing +Z
   /// qualify; any other entity gives false.
   /// </summary>
   static bool FlatCut(Entity entity)
      => entity is Circle circle ? circle.Radius > 0 && Math.Abs(circle.Center.Z) < 1E-6 && IsPositiveZNormal(circle.Normal)
                                 : entity is Polyline polyOld ? polyOld.Closed && polyOld.NumberOfVertices >= 3 && Math.Abs(polyOld.Elevation) < 1E-6 && IsPositiveZNormal(polyOld.Normal)
                                 : false;

   /// <summary>
   /// Counts intersections lying on both curves as drawn, without extending either.
   /// </summary>
   static bool Crosses(Entity a, Entity b) { var points = new Point3dCollection(); a.IntersectWith(b, Intersect.OnBothOperands, points, nint.Zero, nint.Zero); return points.Count > 0; }

   static Point3d CutPoint(Entity e) => e is Circle ring ? ring.Center : ((Polyline)e).GetPoint3dAt(0);

   static bool InsideCut(Entity e, Point3d p) => e is Circle ring ? ring.Center.DistanceTo(p) <= ring.Radius + .001 : InsideFab(PreviewPoints((Polyline)e), p.X, p.Y);

   /// <summary>
   /// A polyline cut counts as contained when its first vertex is inside and the two curves never
   /// intersect.
   /// </summary>
   static bool ContainsCut(Polyline outline, Entity e)
      => FlatCut(e) && (e is Circle hole ? ContainsHole(outline, hole) : InsideCut(outline, CutPoint(e)) && !Crosses(outline, e));

   /// <summary>
   /// Circles overlap when the centre distance is at most the sum of their radii plus 0.001, so
   /// radii 3 and 4 with centres 7.0005 apart overlap. Otherwise the curves must cross or either
   /// reference point must lie inside the other, which catches nesting.
   /// </summary>
   static bool CutOverlap(Entity a, Entity b)
      => a is Circle firstHole && b is Circle secondHole ? firstHole.Center.DistanceTo(secondHole.Center) <= firstHole.Radius + secondHole.Radius + .001 : Crosses(a, b) || InsideCut(a, CutPoint(b)) || InsideCut(b, CutPoint(a));

   /// <summary>
   /// The inverse of SaveCut, with offsets added to (x,y) and missing values read as 0. Any
   /// non-circle element becomes a polyline with bulges and is closed whatever its vertex count.
   /// </summary>
   static Entity ReadCut(XElement h, double x, double y) {
      if (h.Name == StringTable.GetString938())
         return new Circle(new Point3d(x + Workflow.ReadDouble(h, StringTable.GetString980(), 0), y + Workflow.ReadDouble(h, StringTable.GetString981(), 0), 0), Vector3d.ZAxis, Workflow.ReadDouble(h, StringTable.GetCachedString697(), 0));
      var outline = new Polyline();
      foreach (var point in h.Elements(StringTable.VertexElement()))
         outline.AddVertexAt(outline.NumberOfVertices, new Point2d(x + Workflow.ReadDouble(point, StringTable.GetString65(), 0), y + Workflow.ReadDouble(point, StringTable.GetString66(), 0)), Workflow.ReadDouble(point, StringTable.GetCachedString702(), 0), 0, 0);
      outline.Closed = true;
      return outline;
   }

   static XElement SaveCut(Entity entity, double x, double y)
      => entity is Circle hole
          ? new XElement(StringTable.GetString938(),
              new XAttribute(StringTable.GetString980(), hole.Center.X - x),
              new XAttribute(StringTable.GetString981(), hole.Center.Y - y),
              new XAttribute(StringTable.GetCachedString697(), hole.Radius))
          : new XElement(StringTable.OutlineElement(),
              Enumerable.Range(0, ((Polyline)entity).NumberOfVertices).Select(new CutSaveContext { OriginX = x, OriginY = y, Profile = (Polyline)entity }.SerializeVertex));

   /// <summary>
   /// Exits quietly on a failed license check or a cancelled prompt. Choosing the clear keyword
   /// keeps ids empty; otherwise the selection is filtered on DXF code 0 (entity type).
   /// </summary>
   [CommandMethod("JSDFABCUTOUTS")]
   public void SetCutouts() {
      var command = new ApplyCutsCommand();
      if (!LicenseManager.CheckLicense()) return;
      command.doc = Application.DocumentManager.MdiActiveDocument;
      var ed = command.doc.Editor;
      var pick = new PromptEntityOptions(StringTable.FabricationCutoutsCommandPrompt());
      pick.SetRejectMessage(StringTable.OnlyWelrozoLiveFabrications());
      pick.AddAllowedClass(typeof(Polyline), true);
      command.pick = ed.GetEntity(pick);
      if (command.pick.Status != PromptStatus.OK) return;
      var action = new PromptKeywordOptions(StringTable.FabricationCutoutsOptionsPrompt(), StringTable.FabricationCutoutsOptions()) { AllowNone = true };
      var mode = ed.GetKeywords(action);
      if (mode.Status != PromptStatus.OK && mode.Status != PromptStatus.None) return;
      command.ids = Array.Empty<ObjectId>();
      if (mode.StringResult != StringTable.ClearFabricationCutouts()) {
         var selected = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = StringTable.SelectFabricationCutouts() }, new SelectionFilter(new[] { new TypedValue(0, StringTable.CutoutEntityTypes()) }));
         if (selected.Status != PromptStatus.OK) return;
         command.ids = selected.Value.GetObjectIds();
      }
      try {
         // Failures are reported to the command line and not rethrown.
         LiveEngine.WithoutUpdates(command.Run);
         ed.Regen();
         ed.WriteMessage(StringTable.FabricationCutoutsRebuilt());
      } catch (System.Exception ex) { ed.WriteMessage(StringTable.FabricationCutoutsFailed() + ex.Message); }
   }

   /// <summary>
   /// Flattens the children of every stringer element that passes IsSpecialElement.
   /// </summary>
   static IEnumerable<XElement> ThroughCuts(XElement stringer)
      => stringer.Elements().Where(DelegateCache.Instance.IsSpecialElement)
                .SelectMany(DelegateCache.Instance.ChildElements);

   /// <summary>
   /// Each fixing circle is offset by the stringer origin, and a layer name is added at the same
   /// index, keeping items and layers aligned.
   /// </summary>
   internal static void AddDevelopedFixings(XElement stringer, List<Entity> items, List<string> layers) {
      var fixings = stringer.Element(StringTable.GetString936());
      if (fixings == null) return;
      var x = Workflow.ReadDouble(stringer, StringTable.GetString65(), 0);
      var y = Workflow.ReadDouble(stringer, StringTable.GetString66(), 0);
      foreach (var item in fixings.Elements(StringTable.GetString938())) { items.Add(ReadCut(item, x, y)); layers.Add(StringTable.FabricationSupplierFixingsLayer()); }
   }

   /// <summary>
   /// Returns early when there are no through cuts, no web, or the web flag (default true) is
   /// false. Outlines are the polylines passing MatchesCutLayer, and targets are the solids passing
   /// MatchesEtchLayer.
   /// </summary>
   internal static void CutLiveHoles(Model model, XElement stringer, List<Entity> items, List<string> layers) {
      var layerContext = new LayerContext { layers = layers };
      var throughCuts = ThroughCuts(stringer).ToArray();
      var web = stringer.Element(StringTable.GetString943());
      if (throughCuts.Length == 0 || web == null || !Workflow.ReadBool(web, StringTable.GetString945(), true)) return;
      var polyOld = items.Where(layerContext.MatchesCutLayer).OfType<Polyline>().ToArray();
      var saved = items.Where(layerContext.MatchesEtchLayer).OfType<Solid3d>().ToArray();
      var x = Workflow.ReadDouble(stringer, StringTable.GetString65(), 0);
      var y = Workflow.ReadDouble(stringer, StringTable.GetString66(), 0);
      var halfWidth = Workflow.ReadDouble(web, StringTable.WidthAttribute(), model.Width);
      for (var i = 0; i < throughCuts.Length; i++) {
         var shape = ReadCut(throughCuts[i], x, y);
         try {
            // Each cut is checked against every earlier one, re-read and disposed per comparison;
            // the first overlap aborts the whole run.
            for (var previous = 0; previous < i; previous++) {
               using var existing = ReadCut(throughCuts[previous], x, y);
               if (CutOverlap(existing, shape)) throw new ArgumentException(StringTable.OverlappingThroughCutouts());
            }
            var ring = shape as Circle;
            var extents = shape.GeometricExtents;
            // Centre of the extents relative to the stringer; extents X 110..130 with x=100 give
            // planX 20.
            var planX = (extents.MinPoint.X + extents.MaxPoint.X) / 2 - x;
            var planY = (extents.MinPoint.Y + extents.MaxPoint.Y) / 2 - y;
            var position = StringTable.CutoutPositionPrefix() + planX.ToString(StringTable.GetString346(), CultureInfo.InvariantCulture) + StringTable.GetString347();
            // Zero or several containing outlines are both rejected.
            if (polyOld.Count(outline => ContainsCut(outline, shape)) != 1) throw new ArgumentException(position + StringTable.CutoutMustMatchFabrication());
            // Non-circular cuts must lie on one straight plan part, the same Line part at both
            // extent ends.
            if (ring == null) {
               var part = model.Plan.Part(extents.MinPoint.X - x, out _);
               if (!(part.Curve is Line) || !ReferenceEquals(part, model.Plan.Part(extents.MaxPoint.X - x, out _))) throw new ArgumentException(StringTable.CutoutIrregularLeg());
            }
            var point = Workflow.OnPlan(model, planX, planY, 0, out var up, out var inward);
            // Width plus a 5-unit margin on each side, widened by the diameter for circles:
            // halfWidth 50 and radius 8 give 76, and a polyline gives 60.
            var length = halfWidth + 2 * (ring == null ? 5.0 : ring.Radius + 5);
            // Maps the flat cut at its plan position onto the plan point, sending X to up, Y to
            // world Z and Z to up×Z.
            var transform = Matrix3d.AlignCoordinateSystem(new Point3d(x + planX, y + planY, 0), Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, point, up, Vector3d.ZAxis, up.CrossProduct(Vector3d.ZAxis));
            var cut = false;
            foreach (var solid in saved) {
               try {
                  // A fresh opening is built for each target solid and disposed after use.
                  using var opening = ring != null ? LiveHoles.CreateHoleSolid(point, inward, 2 * ring.Radius, 0, 0, length, up)
                                                    : RailSolidBuilder.ExtrudeFlat(shape, transform, length);
                  if (!solid.CheckInterference(opening)) continue;
                  var before = solid.MassProperties.Volume;
                  solid.BooleanOperation(BooleanOperationType.BoolSubtract, opening);
                  var after = solid.MassProperties.Volume;
                  // The subtraction must remove more than 0.001 volume and leave a positive
                  // volume.
                  if (after <= 0 || before - after <= .001) throw new ArgumentException(position + StringTable.CutoutRemovedNoMaterial());
                  cut = true;
               } catch (Autodesk.AutoCAD.Runtime.Exception ex) { throw new ArgumentException(position + StringTable.SolidBooleanFailed() + ex.Message, ex); }
            }
            // Every cut must hit at least one target solid.
            if (!cut) throw new ArgumentException(position + StringTable.NoFabricationSolidInterferes());
         } finally { shape?.Dispose(); }
      }
   }

   /// <summary>
   /// Each id gets one tag by priority: holes, then treads, then cleats, then other. An id in both
   /// treads and cleats is tagged only as saw. Disabled categories contribute nothing and exclude
   /// nothing, and Except also drops duplicates.
   /// </summary>
   static IEnumerable<Tuple<ObjectId, string>> EtchSources(FabricationSetup setup) {
      var treads = setup.Treads ? setup.TreadIds : Array.Empty<ObjectId>();
      var cleats2 = setup.Cleats ? setup.CleatIds : Array.Empty<ObjectId>();
      var other = setup.Manual ? setup.ManualIds : Array.Empty<ObjectId>();
      var holes2 = setup.Holes ? setup.HoleIds.Distinct().ToArray() : Array.Empty<ObjectId>();
      return treads.Except(holes2).Select(DelegateCache.Instance.TagAsSaw)
         .Concat(cleats2.Except(treads).Except(holes2).Select(DelegateCache.Instance.TagAsEtch))
         .Concat(other.Except(treads).Except(cleats2).Except(holes2).Select(DelegateCache.Instance.TagAsHigh))
         .Concat(holes2.Select(DelegateCache.Instance.TagAsCut));
   }
}
