/*
 * Draws schematic stair cross-sections into picture boxes on a WinForms dialog's tab pages.
 * FormTabPictures adds one PictureBox to each eligible tab page and calls a caller-supplied draw
 * callback with that page's title on every paint. It repaints all of those pictures whenever a
 * numeric, check or combo input anywhere in the form changes. StairProfile.DrawStair renders into
 * a given Graphics: it reads sizes from a settings object, builds in-memory AutoCAD polylines for
 * slabs, risers, rails and posts, fits their combined extents into the picture, and disposes them
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace App.FieldReset
{
    internal static class FormTabPictures
    {
        /// <summary>
        /// Holds forms that already have pictures attached. A form is removed when it is disposed,
        /// so each live form is processed at most once and the set does not hold on to disposed
        /// forms.
        /// </summary>
        private static readonly HashSet<Form> attached = new HashSet<Form>();

        /// <summary>
        /// Walks the tree lazily and depth-first, yielding each parent before its children. The
        /// root itself is not yielded.
        /// </summary>
        internal static IEnumerable<Control> EnumerateDescendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control nested in EnumerateDescendants(child)) yield return nested;
            }
        }

        /// <summary>
        /// Sets each numeric input's step from its name and decimal places, including inputs nested
        /// inside panels or tab pages.
        /// </summary>
        internal static void ApplyIncrements(Form form)
        {
            foreach (NumericUpDown input in EnumerateDescendants(form).OfType<NumericUpDown>())
                input.Increment = TextFormatting.GetScale(input.Name, input.DecimalPlaces);
        }

        internal static void AttachPictures(Form form, TabControl tabs, int width, Action<System.Drawing.Graphics, int, int, string> draw)
        {
            // Add returns false for a form already in the set, so a repeated call does nothing
            // instead of adding duplicate pictures and handlers.
            if (!attached.Add(form)) return;
            form.Disposed += delegate { attached.Remove(form); };
            var items = new List<PictureBox>();
            foreach (TabPage page in tabs.TabPages)
            {
                // Pages in the excluded category get no picture, and neither do pages that already
                // hold a PictureBox.
                if (TextFormatting.GetCategoryName(page.Text) == UiText.StringTable.aCN() || page.Controls.OfType<PictureBox>().Any()) continue;
                // Top is placed 18 pixels below the lowest non-docked control on the page. A page
                // with no such control gives 20 + 18 = 38.
                var graph = new PictureBox { Name = UiText.StringTable.aCn(), Left = 18,
                    Top = page.Controls.Cast<Control>().Where(control => control.Dock == DockStyle.None).Select(control => control.Bottom).DefaultIfEmpty(20).Max() + 18,
                    Width = width, Height = 270, BackColor = System.Drawing.Color.FromArgb(244, 247, 250) };
                page.Controls.Add(graph);
                items.Add(graph);
                // The tab text is captured once here, so renaming the tab later does not change
                // the title passed to draw.
                string title = page.Text;
                graph.Paint += delegate(object sender, PaintEventArgs args)
                {
                    args.Graphics.Clear(System.Drawing.Color.FromArgb(244, 247, 250));
                    // If the draw callback throws, painting still completes: the exception message
                    // is written in red inside the picture instead.
                    try { draw(args.Graphics, graph.Width, graph.Height, title); }
                    catch (Exception error) { args.Graphics.DrawString(error.Message, form.Font, System.Drawing.Brushes.Firebrick, new System.Drawing.RectangleF(10, 20, graph.Width - 20, graph.Height - 30)); }
                };
            }
            // This single action is shared by every input handler and repaints all pictures of
            // this form, skipping any that are already disposed.
            Action refresh = delegate { foreach (PictureBox graph in items) if (!graph.IsDisposed) graph.Invalidate(); };
            // This runs after the pictures are added, and a PictureBox matches none of the three
            // input types, so only user inputs trigger repaints. Controls added to the form
            // afterwards get no handler.
            foreach (Control control in EnumerateDescendants(form))
            {
                if (control is NumericUpDown value) value.ValueChanged += delegate { refresh(); };
                if (control is CheckBox check) check.CheckedChanged += delegate { refresh(); };
                if (control is ComboBox list) list.SelectedIndexChanged += delegate { refresh(); };
            }
        }
    }

    internal static class StairProfile
    {
        /// <summary>
        /// Builds a closed strip of thickness frame, bent through a quarter turn around (hole,
        /// hole), with outer radius hole and inner radius hole - frame. A straight leg of that
        /// strip runs up to y = length, and the strip ends in a straight edge at x = hole.
        /// </summary>
        private static Polyline hatch(double hole, double frame, double length)
        {
            // The inner radius must be positive, and the leg must be longer than the bend.
            if (hole <= frame || length <= hole + .01) throw new ArgumentException(UiText.StringTable.aCO());
            // A bulge of tan(pi/8) makes an arc segment a quarter circle. The negative sign on the
            // first arc turns it clockwise, so both arcs share the centre (hole, hole).
            var cut = new Polyline(); double slope = System.Math.Tan(Math.PI / 8);
            cut.AddVertexAt(0, new Point2d(hole, 0), -slope, 0, 0);
            cut.AddVertexAt(1, new Point2d(0, hole), 0, 0, 0);
            cut.AddVertexAt(2, new Point2d(0, length), 0, 0, 0);
            cut.AddVertexAt(3, new Point2d(frame, length), 0, 0, 0);
            cut.AddVertexAt(4, new Point2d(frame, hole), slope, 0, 0);
            cut.AddVertexAt(5, new Point2d(hole, frame), 0, 0, 0);
            cut.Closed = true;
            return cut;
        }

        /// <summary>
        /// Ladder mode draws one step with a sloped stringer band. Otherwise two steps are drawn,
        /// offset by one tread and one rise, with rails or posts. mapOverride replaces the value
        /// read into std, and divaOverride replaces the value read into tam.
        /// </summary>
        internal static void DrawStair(System.Drawing.Graphics graphics, int width, int height, System.Drawing.Font font, object config, double tread, double rise, bool ladder, double? mapOverride = null, double? divaOverride = null)
        {
            // With this mode enabled, non-ladder drawing is handed entirely to the other renderer.
            if (!ladder && Licensing.TrayModel.IsHoleDropEnabled(config)) { Licensing.StairSectionRenderer.DrawStairSection(graphics, width, height, font, config, tread, rise); return; }
            double map = SelleTra.StairOptions.Number(config, UiText.StringTable.GetString140(), 40), std = mapOverride ?? SelleTra.StairOptions.Number(config, UiText.StringTable.GetString139(), 0), diva = SelleTra.StairOptions.Number(config, UiText.StringTable.GetString118(), 25), tri = SelleTra.StairOptions.Number(config, UiText.StringTable.GetString141(), 6), pH = SelleTra.StairOptions.Number(config, UiText.StringTable.GetString125(), 0), tam = divaOverride ?? SelleTra.StairOptions.Number(config, UiText.StringTable.GetString117(), 25), flange = SelleTra.StairOptions.Number(config, UiText.StringTable.GetString74(), 0);
            // The option values are read before this check, so the option reads run even when the
            // tread or rise is invalid.
            if (tread <= 0 || rise <= 0) throw new ArgumentException(UiText.StringTable.aCo());

            var shapes = new List<Tuple<Polyline, System.Drawing.Color>>();
            // Adds an axis-aligned rectangle from (x, y). A zero height is accepted, but a
            // negative height or a non-positive width throws.
            Action<double, double, double, double, System.Drawing.Color> add = (x, y, w, h, color) =>
            {
                if (w <= 0 || h < 0) throw new ArgumentException(UiText.StringTable.aQz());
                var p = new Polyline(); foreach (var point in new[] { new Point2d(x, y), new Point2d(x + w, y), new Point2d(x + w, y + h), new Point2d(x, y + h) }) p.AddVertexAt(p.NumberOfVertices, point, 0, 0, 0);
                p.Closed = true; shapes.Add(Tuple.Create(p, color));
            };
            try
            {
                string title, text;
                for (int side = 0; side < (ladder ? 1 : 2); side++)
                {
                    // Draws the top slab of each step, ending at that step's top. This throws if
                    // std is not smaller than tread.
                    if (map > 0) add(side * tread, (side + 1) * rise - map, tread - std, map, System.Drawing.Color.SaddleBrown);
                    // Draws the riser block, spanning from the step's bottom up to the underside
                    // of the slab.
                    if (SelleTra.StairOptions.Flag(config, UiText.StringTable.GetString116()) && diva > 0) add(side * tread + tam, side * rise, diva, rise - map, System.Drawing.Color.Peru);
                }
                if (ladder)
                {
                    // Converts the band depth measured square to the slope into a vertical depth.
                    // For example, rise 175 and tread 280 give slope 0.625 and factor 1.179, so
                    // vertical 200 becomes a pitch of about 235.8.
                    double vertical = SelleTra.StairOptions.Number(config, UiText.StringTable.GetString135(), 200), angle = SelleTra.StairOptions.Number(config, UiText.StringTable.GetString136(), 200), slope = rise / tread, pitch = vertical * System.Math.Sqrt(1 + slope * slope);
                    // The top edge lies flat under the slab, while the bottom edge drops by one
                    // rise across the tread, following the slope.
                    var boom = new Polyline(); foreach (var point in new[] { new Point2d(0, rise - map), new Point2d(tread, rise - map), new Point2d(tread, rise - map - pitch), new Point2d(0, -map - pitch) }) boom.AddVertexAt(boom.NumberOfVertices, point, 0, 0, 0);
                    boom.Closed = true; shapes.Add(Tuple.Create(boom, System.Drawing.Color.SlateGray));
                    title = UiText.StringTable.aCP();
                    text = UiText.StringTable.aCp() + vertical + UiText.StringTable.aCQ() + angle + UiText.StringTable.aCq() + SelleTra.StairOptions.Number(config, UiText.StringTable.GetString137(), 0) + UiText.StringTable.aCR();
                }
                else
                {
                    int kind = (int)SelleTra.StairOptions.Number(config, UiText.StringTable.GetString147(), 0);
                    // The combined rail-and-post layout needs its flag set, kind to be non-zero,
                    // and either straight settings or the riser flag.
                    bool comb = SelleTra.StairOptions.Flag(config, UiText.StringTable.GetString144()) && (config is SelleTra.StraightSettings || SelleTra.StairOptions.Flag(config, UiText.StringTable.GetString122())) && kind != 0;
                    double baseline = rise - map;
                    double below = SelleTra.StairOptions.Flag(config, UiText.StringTable.GetString126()) ? SelleTra.StairOptions.Number(config, UiText.StringTable.GetString127(), 0) : 0;
                    for (int side = 0; side < 2; side++)
                    {
                        // The first step uses the configured drop below the slab. The second step
                        // uses -map + pH.
                        int start = shapes.Count; below = side == 0 ? below : -map + pH;
                        if (comb)
                        {
                            // The bend's outer radius is tri plus either the optional size or, if
                            // that flag is off, tri again.
                            double railThickness = (SelleTra.StairOptions.Flag(config, UiText.StringTable.GetString148()) ? SelleTra.StairOptions.Number(config, UiText.StringTable.GetString149(), tri) : tri) + tri;
                            bool left = kind == 1; double postX = left ? tam + diva : tread + tam + diva + tri, vertical = left ? baseline - below : rise - flange;
                            double x = left ? postX + railThickness : -SelleTra.StairOptions.Number(config, UiText.StringTable.GetString142(), 0), inner = left ? tread - std + SelleTra.StairOptions.Number(config, UiText.StringTable.GetString143(), 0) : postX - railThickness;
                            add(x, baseline - tri, inner - x, tri, System.Drawing.Color.DarkOrange);
                            // Maps the bend's local axes onto the post. The left post hangs down
                            // from the baseline and bends toward +X; the right post rises from
                            // baseline - tri and bends toward -X. Z is negated so that the flipped
                            // axes stay right-handed. Either way, the bend's end edge meets the
                            // rail bar drawn just above.
                            var post = hatch(railThickness, tri, vertical); post.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, new Point3d(postX, left ? baseline : baseline - tri, 0), left ? Vector3d.XAxis : -Vector3d.XAxis, left ? -Vector3d.YAxis : Vector3d.YAxis, -Vector3d.ZAxis));
                            shapes.Add(Tuple.Create(post, System.Drawing.Color.DarkOrange));
                        }
                        else
                        {
                            if (SelleTra.StairOptions.Flag(config, UiText.StringTable.GetString144())) add(-SelleTra.StairOptions.Number(config, UiText.StringTable.GetString142(), 0), baseline - tri, tread - std + SelleTra.StairOptions.Number(config, UiText.StringTable.GetString143(), 0) + SelleTra.StairOptions.Number(config, UiText.StringTable.GetString142(), 0), tri, System.Drawing.Color.DarkOrange);
                            if (SelleTra.StairOptions.Flag(config, UiText.StringTable.GetString122())) add(diva + tam, below, SelleTra.StairOptions.Number(config, UiText.StringTable.GetString123(), tri), baseline - tri - flange - below, System.Drawing.Color.DarkOrange);
                        }
                        // Moves only the shapes added for this side, leaving the slabs and risers
                        // from the earlier loop in place.
                        for (int index = start; index < shapes.Count; index++) shapes[index].Item1.TransformBy(Matrix3d.Displacement(new Vector3d(side * tread, side * rise, 0)));
                    }
                    title = comb ? (kind == 1 ? UiText.StringTable.aCs() : UiText.StringTable.aCS()) : UiText.StringTable.aCr();
                    // At this point below holds the second step's value, -map + pH.
                    text = UiText.StringTable.aCT() + tri + UiText.StringTable.aCt() + flange + UiText.StringTable.GetCachedString354() + pH + UiText.StringTable.aCU() + below + UiText.StringTable.aCu();
                }
                if (shapes.Count == 0) { graphics.DrawString(UiText.StringTable.aCV(), font, System.Drawing.Brushes.DimGray, 10, 35); return; }
                // The horizontal scale leaves a 20-pixel margin on each side. The vertical scale
                // reserves 120 pixels in total, for the title above and the text below. For
                // example, a 600 by 270 picture showing a 560 by 450 drawing gets zoom = min(1,
                // 0.333) = 0.333.
                double minX = shapes.Min(pair => pair.Item1.GeometricExtents.MinPoint.X), maxX = shapes.Max(pair => pair.Item1.GeometricExtents.MaxPoint.X), minY = shapes.Min(pair => pair.Item1.GeometricExtents.MinPoint.Y), maxY = shapes.Max(pair => pair.Item1.GeometricExtents.MaxPoint.Y), zoom = System.Math.Min(System.Math.Max(1, width - 40) / System.Math.Max(1, maxX - minX), System.Math.Max(1, height - 120) / System.Math.Max(1, maxY - minY));
                graphics.DrawString(title, font, System.Drawing.Brushes.DarkSlateGray, 10, 10);
                foreach (var shape in shapes)
                {
                    var points = new List<System.Drawing.PointF>();
                    // Straight segments contribute only their start vertex; arc segments are
                    // sampled at 24 points. Screen Y is flipped, so the drawing sits above y =
                    // height - 80.
                    for (int i = 0; i < shape.Item1.NumberOfVertices; i++) for (int step = System.Math.Abs(shape.Item1.GetBulgeAt(i)) < .000000001 ? 1 : 24, j = 0; j < step; j++) { var point = shape.Item1.GetPointAtParameter(i + (double)j / step); points.Add(new System.Drawing.PointF((float)(20 + (point.X - minX) * zoom), (float)(height - 80 - (point.Y - minY) * zoom))); }
                    using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(55, shape.Item2))) graphics.FillPolygon(brush, points.ToArray());
                    using (var pen = new System.Drawing.Pen(shape.Item2, 2)) graphics.DrawPolygon(pen, points.ToArray());
                }
                // The caption box starts 65 pixels from the bottom, inside the 80-pixel band kept
                // free below the drawing.
                graphics.DrawString(text, font, System.Drawing.Brushes.DimGray, new System.Drawing.RectangleF(10, height - 65, width - 20, 60));
            }
            finally { foreach (var shape in shapes) shape.Item1.Dispose(); }
        }
    }
}
