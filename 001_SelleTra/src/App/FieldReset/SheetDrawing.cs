/*
 * Turns an existing settings form into a three-column editor and draws its live previews. The
 * columns are a list that replaces the tab headers, the tab pages, and a pane with a main preview
 * over a profile preview. The main preview is one of four drawings, chosen by the selected page's
 * key. Each is built from the XML settings that the context callback returns at paint time, and
 * two of them also read a model from the active AutoCAD drawing. Any edit in a numeric, check,
 * combo or text control restarts a shared timer, so repaints happen once after a burst of edits
 * instead of on every keystroke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;

using SelleTra;
using NorvaRo;
using Strings = UiText.StringTable;

namespace App.FieldReset
{
    internal static class SheetDrawing
    {
        /// <summary>
        /// The context, run and mode callbacks are called inside the paint handlers rather than
        /// once here, so each repaint reflects whatever the form currently holds. status, apply and
        /// close are the form's own controls and are only positioned by the layout step.
        /// </summary>
        internal static void BuildSettingsView(SelleTra.SettingsForm form, Func<XElement> context, Func<XElement> run, Func<int> mode, Label status, Button apply, Button close)
        {
            // pane is the right-hand column: the fill panel holds the main preview and the moved
            // page previews, section is the fixed 235-pixel profile preview at the bottom, and
            // docs is a button under it.
            Panel pane = new Panel() { BackColor = Color.FromArgb(240, 244, 248) }, panel = new Panel() { Dock = DockStyle.Fill };
            PictureBox elevation = new PictureBox() { Dock = DockStyle.Fill }, section = new PictureBox() { Dock = DockStyle.Bottom, Height = 235 };
            Button docs = new Button() { Text = Strings.Wb(), Dock = DockStyle.Bottom, Height = 32 };
            panel.Controls.Add(elevation); pane.Controls.Add(panel); pane.Controls.Add(section); pane.Controls.Add(docs); docs.Click += delegate {
                // When no tab is selected, the text falls back to Strings.Kk(). Two tab texts open
                // the infill picker with false and one opens it with true. Any other tab opens the
                // rail profile manager, with an argument that depends on whether the tab is
                // Strings.aKN().
                string tab = form.Tabs.SelectedTab == null ? Strings.Kk() : form.Tabs.SelectedTab.Text; if (tab == Strings.GetCachedString557() || tab == Strings.aKn()) InfillLibrary.ShowPicker(form, false); else if (tab == Strings.GetString803()) InfillLibrary.ShowPicker(form, true);
                else SelleTra.RailProfiles.Manage(tab == Strings.aKN() ? Strings.GetString1056() : Strings.GetString896());
            }; form.Controls.Add(pane); form.Tabs.Appearance = TabAppearance.FlatButtons; form.Tabs.SizeMode = TabSizeMode.Fixed; form.Tabs.ItemSize = new Size(1, 1); form.Tabs.Multiline = true;
            // The tab headers were just shrunk to 1x1 flat buttons, so this list becomes the only
            // visible way to switch pages. Its items are added later in tab order, so list and tab
            // indices match one to one.
            ListBox nav = new ListBox() { BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(231, 238, 245), IntegralHeight = false }; form.Controls.Add(nav);
            elevation.Paint += delegate (object sender, PaintEventArgs e)
            {
                try
                {
                    // The page key is tested by case-insensitive substring, and the first match
                    // wins. A key containing Strings.apv() always gets the corner plan, even if it
                    // also contains Strings.apW(). The development view needs both the apW key and
                    // HasNoFlag; otherwise the elevation is drawn in handrail form whenever the
                    // key contains apW or Kk.
                    XElement model = context(); string tab = TabAccordion.GetPageKey(form.Tabs.SelectedTab);
                    if (tab.IndexOf(Strings.apv(), StringComparison.OrdinalIgnoreCase) >= 0) DrawCornerPlan(e.Graphics, elevation.ClientRectangle, model);
                    else if (tab.IndexOf(Strings.apW(), StringComparison.OrdinalIgnoreCase) >= 0 && HandrailBuilder.HasNoFlag(model.Element(Strings.GetString878()))) DrawDevelopment(e.Graphics, elevation.ClientRectangle, model);
                    else DrawElevation(e.Graphics, elevation.ClientRectangle, model.Element(Strings.GetString878()), run(), mode(), tab.IndexOf(Strings.apW(), StringComparison.OrdinalIgnoreCase) >= 0 || tab.IndexOf(Strings.Kk(), StringComparison.OrdinalIgnoreCase) >= 0);
                } catch (Exception ex) { e.Graphics.Clear(Color.WhiteSmoke); e.Graphics.DrawString(Strings.apw() + ex.Message, form.Font, Brushes.Firebrick, new RectangleF(8, 8, elevation.Width - 16, elevation.Height - 16)); }
            }; section.Paint += delegate (object sender, PaintEventArgs e)
            {
                try
                {
                    // The profile preview works on the element returned by Existing for the same
                    // terrain node. It replaces that element's zN child with a fresh one carrying
                    // only the seven listed terrain attributes, and removing the old child first
                    // keeps exactly one such child per paint.
                    XElement terrain = context().Element(Strings.GetString878()), selected = SelleTra.RailProfilePicker.Existing(terrain, Strings.GetString896());
                    if (selected.Element(Strings.zN()) != null) selected.Element(Strings.zN()).Remove();
                    selected.Add(new XElement(Strings.zN(), from attr in terrain.Attributes() where new[] { Strings.GetString898(), Strings.Qx(), Strings.KN(), Strings.KO(), Strings.GetString900(), Strings.QY(), Strings.Qy() }.Contains(attr.Name.LocalName) select attr));
                    SelleTra.RailProfiles.Preview(e.Graphics, section.Width, section.Height, selected);
                } catch (Exception ex) { e.Graphics.Clear(Color.WhiteSmoke); e.Graphics.DrawString(ex.Message, form.Font, Brushes.Firebrick, new RectangleF(8, 8, section.Width - 16, section.Height - 16)); }
            };
            // Each page's preview picture boxes are moved out of their page into the shared panel,
            // hidden and set to fill. The dictionary remembers which boxes came from which page so
            // showDetail can toggle them.
            var details = new Dictionary<TabPage, PictureBox[]>(); foreach (TabPage tab in form.Tabs.TabPages) { var images = TabAccordion.GetPreviews(tab).ToArray(); foreach (PictureBox image in images) { if (image.Parent != null) image.Parent.Controls.Remove(image); image.Visible = false; image.Dock = DockStyle.Fill; panel.Controls.Add(image); } details.Add(tab, images); }
            // showDetail makes only the last preview of the selected page visible, or the main
            // elevation box when that page has none. It brings the shown control to the front only
            // if it is not already at child index 0. It runs now, on every tab change, on Load
            // (after selecting the first tab if none is selected) and whenever the form is
            // invalidated.
            Action showDetail = delegate { PictureBox target = TabAccordion.GetLastPreview(form.Tabs.SelectedTab); foreach (var item in details) foreach (PictureBox image in item.Value) image.Visible = image == target; elevation.Visible = target == null; if (target != null) { if (target.Parent != null && target.Parent.Controls.GetChildIndex(target) != 0) target.BringToFront(); } else if (elevation.Parent != null && elevation.Parent.Controls.GetChildIndex(elevation) != 0) elevation.BringToFront(); }; form.Tabs.SelectedIndexChanged += delegate { showDetail(); }; showDetail(); form.Load += delegate { if (form.Tabs.SelectedIndex < 0 && form.Tabs.TabCount > 0) form.Tabs.SelectedIndex = 0; showDetail(); }; form.Invalidated += delegate { showDetail(); };
            // Debounce: queue restarts the 160 ms interval, and the Tick handler stops the timer
            // before invalidating. Three edits 50 ms apart therefore give a single repaint of both
            // previews 160 ms after the last one.
            var timer = new Timer() { Interval = 160 }; timer.Tick += delegate { timer.Stop(); elevation.Invalidate(); section.Invalidate(); }; Action queue = delegate { timer.Stop(); timer.Start(); };
            // Text boxes are collected only as direct children of the tab pages, so text boxes
            // nested inside other containers do not trigger a repaint.
            foreach (NumericUpDown item in form.Numbers.Values) item.ValueChanged += delegate { queue(); }; foreach (CheckBox item in form.Checks.Values) item.CheckedChanged += delegate { queue(); }; foreach (ComboBox item in form.Choices.Values) item.SelectedIndexChanged += delegate { queue(); }; foreach (TextBox item in form.Tabs.TabPages.Cast<TabPage>().SelectMany(page => page.Controls.OfType<TextBox>())) item.TextChanged += delegate { queue(); }; form.Invalidated += delegate { queue(); };
            // The two handlers keep the list and the tabs in step both ways. The SelectedIndex >=
            // 0 guard ignores the moment when the list has no selection, which would otherwise
            // push an invalid index into the tabs.
            form.Tabs.SelectedIndexChanged += delegate { nav.SelectedIndex = form.Tabs.SelectedIndex; queue(); }; nav.SelectedIndexChanged += delegate { if (nav.SelectedIndex >= 0) form.Tabs.SelectedIndex = nav.SelectedIndex; };
            // Each page scrolls to at least 650 wide and to the lowest child's bottom plus 20. For
            // example, a page whose lowest control ends at 480 gets a 500-pixel scroll height, and
            // an empty page gets 100.
            foreach (TabPage page in form.Tabs.TabPages) { nav.Items.Add(page.Text); Control[] controls = page.Controls.Cast<Control>().ToArray(); page.AutoScroll = true; page.AutoScrollMinSize = new Size(650, controls.Length == 0 ? 100 : controls.Max(control => control.Bottom) + 20); } nav.SelectedIndex = Math.Max(0, form.Tabs.SelectedIndex);
            // Only numeric fields showing decimals get the coarser step of 5, and keys containing
            // Strings.apV() keep their own increment.
            foreach (var item in form.Numbers.Where(entry => entry.Value.DecimalPlaces > 0 && entry.Key.IndexOf(Strings.apV(), StringComparison.OrdinalIgnoreCase) < 0)) item.Value.Increment = 5M;
            TabLayoutManager fieldLayout = new TabLayoutManager(form.Tabs);
            // Auto-scaling is turned off so the fixed pixel layout below is not rescaled. The
            // 1310x840 client size is later clamped to the screen on Load.
            form.AutoScaleMode = AutoScaleMode.None; form.ClientSize = new Size(1310, 840); form.MinimumSize = new Size(900, 600);
            // On Load the minimum and actual sizes are clamped to the monitor's working area less
            // 16 and 20 pixels, and the form is centred. On a 1280x720 work area the size becomes
            // at most 1264x700, and the 900x600 minimum still fits.
            form.Load += delegate { var work = Screen.FromControl(form).WorkingArea; form.MinimumSize = new Size(Math.Min(900, work.Width - 16), Math.Min(600, work.Height - 20)); form.Size = new Size(Math.Min(form.Width, work.Width - 16), Math.Min(form.Height, work.Height - 20)); form.Location = new Point(work.Left + (work.Width - form.Width) / 2, work.Top + (work.Height - form.Height) / 2); };
            var layout = new Action(delegate {
                // Below 1100 pixels wide, the list narrows to 155 and the right pane to 280. At
                // 1310 wide, the list is 190, the tabs start at 210 and are 1310-350-190-48 = 722
                // wide, and the pane starts at 948, leaving a 16-pixel gap. Every label except
                // status is hidden, and the three columns share the height above the status line.
                int width = form.ClientSize.Width, height = form.ClientSize.Height; const int margin = 12; int listWidth = width < 1100 ? 155 : 190, right = width < 1100 ? 280 : 350; foreach (Label label in form.Controls.OfType<Label>().Where(label => label != status)) label.Visible = false; int buttonY = height - 52; close.SetBounds(width - 120, buttonY, 108, 34); apply.SetBounds(width - 300, buttonY, 168, 34); status.SetBounds(margin, buttonY - 49, width - 24, 45); nav.SetBounds(margin, margin, listWidth, status.Top - 24); form.Tabs.SetBounds(nav.Right + 8, margin, width - right - listWidth - 48, status.Top - 24); pane.SetBounds(width - right - margin, margin, right, status.Top - 24); fieldLayout.ApplyWidth(Math.Max(100, form.Tabs.ClientSize.Width - 24));
            }); form.Resize += delegate { layout(); }; layout();
            // The timer is not owned by the form's control tree, so it is stopped and disposed
            // explicitly when the form goes away.
            form.Disposed += delegate { timer.Stop(); timer.Dispose(); };
        }

        /// <summary>
        /// Draws a schematic side view: horizontal guide lines for the enabled settings, then up to
        /// eight vertical members spaced by ninths of the width. Their pen width and letter label
        /// come from the run's type list and format pattern, and mode decides which members are
        /// drawn. When handrail is true it hands over to DrawHandrailElevation after the title.
        /// </summary>
        internal static void DrawElevation(Graphics g, Rectangle bounds, XElement settings, XElement run, int mode, bool handrail)
        {
            // The background is cleared before the size check, so even a tiny box is wiped of
            // stale content.
            g.Clear(Color.FromArgb(247, 249, 252)); g.SmoothingMode = SmoothingMode.AntiAlias; if (bounds.Width < 20 || bounds.Height < 20) return;
            using (var small = new Font(Strings.GetString193(), 9f)) using (var title = new Font(Strings.GetString193(), 10f, FontStyle.Bold)) using (var wheel = new Pen(Color.FromArgb(25, 69, 99), 5f)) using (var rail = new Pen(Color.SlateGray, 1.4f)) using (var snow = new Pen(Color.FromArgb(55, 102, 122), 3f))
                {
                    g.DrawString(handrail ? Strings.Wc() : Strings.WC(), title, Brushes.DarkSlateBlue, 10, 10);
                    // sh is floored at 50, but anything under 80 still shows only the Strings.WD()
                    // message, so the effective minimum drawing height is 80 pixels.
                    float x0 = 25, x1 = bounds.Width - 25, y0 = 58, y1 = bounds.Height - 75, sw = x1 - x0, sh = Math.Max(50, y1 - y0);
                    if (sh < 80) { g.DrawString(Strings.WD(), small, Brushes.DimGray, 12, 40); return; }
                    // The stair element is looked up directly under run, or one level down under
                    // the Strings.GetString1006() child. Either lookup yields null when run is
                    // null.
                    var stair = run?.Element(Strings.GetCachedString545()) ?? run?.Element(Strings.GetString1006())?.Element(Strings.GetCachedString545()); if (handrail) { DrawHandrailElevation(g, bounds, settings, small, title); return; }
                    // ground is the upper line, 22 pixels below the drawing top, and stairGround
                    // is the lower line. The optional lines are offset 8 or 35 pixels from these,
                    // and the members below end at the same offsets.
                    float ground = y0 + 22, stairGround = y1 - 12; g.DrawLine(rail, x0, stairGround, x1, stairGround); if (Workflow.ReadBool(settings, Strings.GetString896(), true)) g.DrawLine(wheel, x0, ground, x1, ground); if (Workflow.ReadBool(settings, Strings.GetString898(), false)) g.DrawLine(rail, x0, ground + 8, x1, ground + 8); if (Workflow.ReadBool(settings, Strings.GetString879(), false)) g.DrawLine(snow, x0, ground + 35, x1, ground + 35); if (Workflow.ReadBool(settings, Strings.GetString881(), false)) g.DrawLine(snow, x0, stairGround - 35, x1, stairGround - 35);
                    // types is empty when run is null or lacks the container element, and the code
                    // below then falls back to a 2.5 pen.
                    var geometry = new { types = run == null || run.Element(Strings.GetCachedString666()) == null ? new XElement[0] : run.Element(Strings.GetCachedString666()).Elements(Strings.GetCachedString662()).ToArray() };
                    // The pattern comes from the run's Strings.GetString68() element in mode 2 and
                    // from the stair otherwise, defaulting to Strings.GetCachedString583(). It is
                    // upper-cased and only letters from A up to the type count are kept. With two
                    // types, "ABC" becomes A,B, and an empty result becomes a single A.
                    var formats = ((string)(mode == 2 ? run == null || run.Element(Strings.GetString68()) == null ? null : run.Element(Strings.GetString68()).Attribute(Strings.GetCachedString640()) : stair == null ? null : stair.Attribute(Strings.GetCachedString640())) ?? Strings.GetCachedString583()).ToUpperInvariant().Where(letter => letter >= 'A' && letter < 'A' + Math.Max(1, geometry.types.Length)).ToArray(); if (formats.Length == 0) formats = new[] { 'A' }; bool surfaceOffsets = Workflow.ReadBool(stair, Strings.GetString1052(), false) || mode == 3;
                    // Mode 0 draws no members, and mode 3 draws only the first and last. Pen width
                    // is the type's Strings.GetCachedString534() value over 6, clamped to 1.5..12,
                    // so 60 gives 10 and 90 gives 12. The pattern cycles per member, so "AB" gives
                    // A,B,A,B and so on. End members with surface offsets are drawn brown at width
                    // 7 instead.
                    if (mode != 0) for (int i = 1; i < 9; i++) { float x = x0 + sw * i / 9; if (mode != 3 || i == 1 || i == 8) { bool swanFlight = surfaceOffsets && (i == 1 || i == 8); var bendY = ground + (swanFlight && Workflow.ReadBool(stair, Strings.GetString894(), false) ? 45 : Workflow.ReadBool(settings, Strings.GetString879(), false) ? 35 : 8); var t = formats[(i - 1) % formats.Length] - 65; using (var line = new Pen(swanFlight ? Color.SaddleBrown : Color.SteelBlue, swanFlight ? 7 : geometry.types.Length <= t ? 2.5f : (float)Math.Max(1.5, Math.Min(12, Workflow.ReadDouble(geometry.types[t], Strings.GetCachedString534(), 12) / 6)))) g.DrawLine(line, x, bendY, x, stairGround - (Workflow.ReadBool(settings, Strings.GetString881(), false) ? 35 : 0)); if (swanFlight && Workflow.ReadBool(stair, Strings.GetString894(), false)) g.DrawLine(snow, x, bendY, x, ground + 8); if (mode == 2) g.DrawEllipse(rail, x - 8, bendY + (stairGround - bendY) * 0.35f, 16, 30); if (geometry.types.Length > 1) g.DrawString(formats[(i - 1) % formats.Length].ToString(), small, Brushes.DimGray, x - 5, stairGround + 3); } }
                    // The caption depends on mode, and mode 1 or any other unlisted value appends
                    // the stair's pattern string to Strings.Wd().
                    g.DrawString(mode == 3 ? Strings.WE() : mode == 2 ? Strings.We() : mode == 0 ? Strings.WF() : Strings.Wd() + ((string)(stair == null ? null : stair.Attribute(Strings.GetCachedString640())) ?? Strings.GetCachedString583()), small, Brushes.DarkSlateGray, x0, y1 + 17); g.DrawString(Strings.Wf(), small, Brushes.DimGray, x0, y1 + 38);
                }
        }

        /// <summary>
        /// Draws the handrail profile over a fixed schematic axis, in model units mapped by at. at
        /// places y upward from a baseline 92 pixels above the bottom and uses a single scale
        /// chosen to fit both width and height.
        /// </summary>
        private static void DrawHandrailElevation(Graphics g, Rectangle bounds, XElement settings, Font f, Font title)
        {
            // start moves left of zero only when total exceeds 700. For example, total 1000 gives
            // start -300 and range 2100, while total 0 keeps start 0 and range 1800.
            g.Clear(Color.FromArgb(247, 249, 252)); g.DrawString(Strings.WG(), title, Brushes.DarkSlateBlue, 10, 10); double landing = Workflow.ReadDouble(settings, Strings.Qn(), 900), other = Workflow.ReadDouble(settings, Strings.QN(), 1100), total = Workflow.ReadDouble(settings, Strings.Qb(), 0), rise = Workflow.ReadDouble(settings, Strings.Qa(), 100); double start = Math.Min(0, 1000 - total - 300), end = 1800, range = end - start, height = Math.Max(600 + other, 600 + landing); float scale = (float)Math.Min((bounds.Width - 45) / range, (bounds.Height - 150) / Math.Max(1, height + 100)), ox = 22, oy = bounds.Height - 92; Func<double, double, PointF> at = (x, y) => new PointF(ox + (float)(x - start) * scale, oy - (float)y * scale);
            using (var axis = new Pen(Color.Gray, 1.3f)) using (var wheel = new Pen(Color.FromArgb(25, 69, 99), 5f)) using (var flight = new Pen(Color.DarkOrange, 1.2f))
            {
                // The axis rises with slope 0.6 to (1000, 600) and then runs flat. total1 = 1000 -
                // total is where the rail leaves the slope, and y1 is the sloped rail height
                // there: landing + 0.6 * total1. y2 is the upper flat rail height.
                g.DrawLines(axis, new[] { at(start, 0), at(1000, 600), at(end, 600) }); double total1 = 1000 - total, y1 = landing + .6 * total1, y2 = 600 + other; bool swan = HandrailBuilder.GetFlagState(settings) == 1; if (Workflow.ReadBool(settings, Strings.GetString896(), true))
                {
                    if (swan)
                    {
                        // bend is rise clamped to half the height gap, so the two Bezier curves
                        // never overlap. With landing 900, other 1100 and total 0, y1 = 1500 and
                        // y2 = 1700, so a rise of 100 fits exactly. A rise of 150 is clamped to
                        // 100 and shows the Strings.Wg() warning, with 0.01 allowed for rounding.
                        double bend = Math.Max(0, Math.Min(rise, Math.Abs(y2 - y1) / 2)); int direction = y2 >= y1 ? 1 : -1; using (var pathLine = new GraphicsPath()) { PointF p0 = at(start, landing + .6 * start), p1 = at(total1 - bend, y1 - .6 * bend), p2 = at(total1, y1 + direction * bend), p3 = at(total1, y2 - direction * bend), p4 = at(total1 + bend, y2), p5 = at(end, y2); pathLine.AddLine(p0, p1); pathLine.AddBezier(p1, at(total1, y1), at(total1, y1), p2); pathLine.AddLine(p2, p3); pathLine.AddBezier(p3, at(total1, y2), at(total1, y2), p4); pathLine.AddLine(p4, p5); g.DrawPath(wheel, pathLine); } if (rise * 2 > Math.Abs(y2 - y1) + .01) g.DrawString(Strings.Wg(), f, Brushes.Firebrick, 12, 35);
                    }
                    else g.DrawLines(wheel, new[] { at(start, landing + .6 * start), at(1000, 600 + landing), at(end, 600 + other) });
                }
                // The two orange verticals mark the landing and other heights, measured from the
                // slope at x 200 and from the flat part at x 1550.
                g.DrawLine(flight, at(200, 120), at(200, 120 + landing)); g.DrawLine(flight, at(1550, 600), at(1550, 600 + other));
                // The offset line sits d below the rail, where d is Strings.WH() plus half of
                // Strings.GetString927(). The defaults give 75 + 25 = 100.
                if (Workflow.ReadBool(settings, Strings.GetString879(), false)) { double d = Workflow.ReadDouble(settings, Strings.WH(), 75) + Workflow.ReadDouble(settings, Strings.GetString927(), 50) / 2; g.DrawLines(axis, new[] { at(start, landing + .6 * start - d), at(1000, 600 + landing - d), at(end, 600 + other - d) }); }
                // This line follows the axis at a constant height of Strings.Wh(), 75 by default.
                if (Workflow.ReadBool(settings, Strings.GetString881(), false)) g.DrawLines(axis, new[] { at(start, Workflow.ReadDouble(settings, Strings.Wh(), 75)), at(1000, 600 + Workflow.ReadDouble(settings, Strings.Wh(), 75)), at(end, 600 + Workflow.ReadDouble(settings, Strings.Wh(), 75)) });
                g.DrawString(Strings.WI() + landing.ToString(Strings.GetString346()) + Strings.Wi(), f, Brushes.DarkSlateGray, 12, bounds.Height - 78); g.DrawString(Strings.WJ() + other.ToString(Strings.GetString346()) + Strings.Wj(), f, Brushes.DarkSlateGray, 12, bounds.Height - 58); g.DrawString(Strings.WK() + rise.ToString(Strings.GetString346()) + Strings.Wk() + total.ToString(Strings.GetString346()) + Strings.GetString347(), f, Brushes.DarkSlateGray, 12, bounds.Height - 38); g.DrawString(Strings.WL(), f, Brushes.DimGray, 12, bounds.Height - 19);
            }
        }
        /// <summary>
        /// Draws the unrolled handrail route from a model built from a copy of the settings and the
        /// active AutoCAD document's database. The copy keeps the caller's XML untouched. Fitting
        /// and non-fitting joints come from HandrailDesign, and the first four are listed under the
        /// drawing.
        /// </summary>
        private static void DrawDevelopment(Graphics g, Rectangle bounds, XElement settings)
        {
            g.Clear(Color.FromArgb(247, 249, 252));
            using (var f = new Font(Strings.GetString193(), 8.5f)) using (var title = new Font(Strings.GetString193(), 10f, FontStyle.Bold)) using (var p = new Pen(Color.FromArgb(25, 69, 99), 3f)) using (var q = new Pen(Color.SlateGray, 1f))
                {
                XElement opt = new XElement(settings), edits = opt.Element(Strings.GetString878()); using (Model m = Workflow.ReadModel(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database, opt))
                    {
                        g.DrawString(Strings.Wl(), title, Brushes.DarkSlateBlue, 10, 10);
                        // Two early exits draw only a message: when the Strings.On() setting is
                        // false, and when stored development edits exist. The read edits object is
                        // disposed by the using block in both cases.
                        if (!Workflow.ReadBool(edits, Strings.On(), true)) { g.DrawString(Strings.WM(), f, Brushes.DarkSlateGray, new RectangleF(12, 45, bounds.Width - 24, 100)); return; } using (var edited = DevelopmentEdits.Read(opt, Strings.Pa(), m.Plan.Length)) { if (edited != null) { g.DrawString(Strings.Wm(), f, Brushes.DarkSlateGray, new RectangleF(12, 45, bounds.Width - 24, 100)); return; } }
                        // The route is built up to HandrailDesign.LastRadius when the Strings.pu()
                        // flag is set, and to the full plan length otherwise. The view bounds
                        // cover path vertices and section points together, with range and depth
                        // floored at 1 and scale at 0.001. Y is flipped so the largest Y is drawn
                        // at the top.
                        var result = HandrailDesign.BuildRoutePaths(m, opt, 0, Workflow.ReadBool(edits, Strings.pu(), false) ? HandrailDesign.LastRadius(m) : m.Plan.Length, false); var pts = result.Paths.SelectMany(path => path.Vertices).Select(vertex => vertex.Point).Concat(m.Development.Sections.SelectMany(part => part.Points)).ToArray(); if (pts.Length == 0) return; double minX = pts.Min(pt => pt.X), minY = pts.Min(pt => pt.Y), range = Math.Max(1, pts.Max(pt => pt.X) - minX), depth = Math.Max(1, pts.Max(pt => pt.Y) - minY); double scale = Math.Max(.001, Math.Min((bounds.Width - 40) / range, (bounds.Height - 235) / depth)); Func<double, double, PointF> at = (x, y) => new PointF(20 + (float)((x - minX) * scale), 50 + (float)((pts.Max(pt => pt.Y) - y) * scale));
                        foreach (var section in m.Development.Sections) if (section.Points.Count > 1) g.DrawLines(q, section.Points.Select(pt => at(pt.X, pt.Y)).ToArray());
                        // Each path is sampled at 16 points per segment along its polyline
                        // parameter. A path of 3 vertices gives 33 points at parameters 0 to 2,
                        // and a single-vertex path still gets 2 points so DrawLines has enough
                        // input.
                        foreach (var path in result.Paths) using (var poly = Workflow.Poly(path.Vertices, 0, 0)) { var points = Enumerable.Range(0, Math.Max(2, (path.Vertices.Count - 1) * 16 + 1)).Select(index => poly.GetPointAtParameter((double)(path.Vertices.Count - 1) * index / Math.Max(1, (path.Vertices.Count - 1) * 16))).Select(pt => at(pt.X, pt.Y)).ToArray(); g.DrawLines(p, points); }
                        // Only joints that do not fit are circled, placed at their apex and start
                        // offset in development coordinates.
                        foreach (var joint in result.Joints.Where(item => !item.Fits)) { PointF point = at(joint.Apex, joint.StartOffset); g.DrawEllipse(Pens.Firebrick, point.X - 5, point.Y - 5, 10, 10); }
                        // The text block starts 174 pixels above the bottom, matching the
                        // 235-pixel margin reserved below the drawing when scaling.
                        int y = bounds.Height - 174;
                        // The joint count line turns firebrick when any joint fails to fit and is
                        // teal otherwise.
                        g.DrawString(Strings.WN() + Workflow.ReadDouble(edits, Strings.Qn(), 900).ToString(Strings.Wn()) + Strings.WO() + Workflow.ReadDouble(edits, Strings.QN(), 1100).ToString(Strings.Wn()) + Strings.GetString347(), f, Brushes.DarkSlateGray, 10, y); y += 21; g.DrawString(result.Joints.Count + Strings.Wo() + result.Joints.Count(item => !item.Fits) + Strings.WP(), f, result.Joints.Any(item => !item.Fits) ? Brushes.Firebrick : Brushes.Teal, 10, y); y += 22;
                        // Only the first four joints are listed. Each is marked as failed, as a
                        // swan joint with its radius and its station-minus-apex distance, or as a
                        // plain joint with its radius.
                        foreach (var j in result.Joints.Take(4)) { string text = Strings.Wp() + j.Station.ToString(Strings.Wn()) + Strings.GetCachedString678() + (!j.Fits ? Strings.WR() : j.Swan ? Strings.Wq() + j.Radius.ToString(Strings.Wn()) + Strings.Wk() + (j.Station - j.Apex).ToString(Strings.Wn()) : Strings.WQ() + j.Radius.ToString(Strings.Wn())); g.DrawString(text, f, j.Fits ? Brushes.DarkSlateGray : Brushes.Firebrick, 10, y); y += 18; }
                        g.DrawString(Strings.Wr(), f, Brushes.DimGray, 10, bounds.Height - 25);
                    }
                }
        }

        /// <summary>
        /// Draws the plan outline from the model and marks each rounded corner found by
        /// CornerReview with a coloured dot and a label.
        /// </summary>
        private static void DrawCornerPlan(Graphics g, Rectangle bounds, XElement settings)
        {
            g.Clear(Color.FromArgb(247, 249, 252));
            using (var f = new Font(Strings.GetString193(), 9f)) using (var p = new Pen(Color.FromArgb(25, 69, 99), 3f))
            {
                g.DrawString(Strings.WS(), f, Brushes.DarkSlateBlue, 10, 10); using (Model m = SelleTra.Workflow.ReadModel(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database, settings))
                {
                    // The plan is sampled at 161 evenly spaced stations from 0 to its full length.
                    // The scale fits the sampled extent, with each extent floored at 1 to avoid
                    // dividing by zero.
                    var pts = Enumerable.Range(0, 161).Select(index => m.Plan.At(m.Plan.Length * index / 160d)).ToArray(); double ox = pts.Min(pt => pt.X), oy = pts.Min(pt => pt.Y), scale = Math.Min((bounds.Width - 60) / Math.Max(1, pts.Max(pt => pt.X) - ox), (bounds.Height - 120) / Math.Max(1, pts.Max(pt => pt.Y) - oy));
                    // Unlike the development view, y is offset directly without flipping.
                    Func<Point3d, PointF> at = pt => new PointF(30 + (float)((pt.X - ox) * scale), 50 + (float)((pt.Y - oy) * scale)); g.DrawLines(p, pts.Select(at).ToArray());
                    foreach (StationPoint c in CornerReview.FindRoundedCorners(m))
                    {
                        // A corner is firebrick when some component item has its key and a false
                        // Strings.YF() flag, dark orange when its corner style is 2, and teal
                        // otherwise. Rounded corners are labelled with the Strings.kG() setting,
                        // and others with their angle converted from radians to degrees.
                        PointF point = at(m.Plan.At(c.Station)); bool clear = CornerReview.GetComponentItems(settings).Any(item => (string)item.Attribute(Strings.GetString17()) == c.Key && !Workflow.ReadBool(item, Strings.YF(), false)); Brush brush = clear ? Brushes.Firebrick : CornerReview.GetCornerStyle(settings.Element(Strings.GetString878()), c) == 2 ? Brushes.DarkOrange : Brushes.Teal; g.FillEllipse(brush, point.X - 5, point.Y - 5, 10, 10); g.DrawString(c.Rounded ? Strings.WT() + Workflow.ReadDouble(settings.Element(Strings.GetString878()), Strings.kG(), 0).ToString(Strings.Wn()) : (c.Angle * 180.0 / Math.PI).ToString(Strings.Wn()) + Strings.Ws(), f, brush, point.X + 6, point.Y + 4);
                    }
                    // The footer note is wrapped into a 50-pixel-high strip at the bottom of the
                    // box.
                    g.DrawString(Strings.Wt(), f, Brushes.DimGray, new RectangleF(10, bounds.Height - 53, bounds.Width - 20, 50));
                }
            }
        }
    }
}
