/*
 * Builds the WinForms dialogs used to set fabrication options for a stringer profile polyline and
 * to refine where it is cut, and regenerates custom fixing circles on a blank. FabDialog,
 * FabButton and FabPreview create the form, its buttons and a preview panel. The calling method
 * places its controls by absolute position, then ShowFabDialog regroups them into tabs, puts the
 * preview on the right and shows the form modally through AutoCAD. Preview panels paint through
 * DrawFabProfile, which scales the sampled outline from PreviewPoints. PickSplits keeps one
 * working list of cut X positions in step with a list box, transient guide lines in the drawing
 * and the preview. FabPartOptions reads part defaults stored on the source entity and returns the
 * user's choices through out parameters, while RefreshBlankFixings validates the configured
 * circles before erasing the previous fixings and appending the new ones.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Stairs;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using TransientManager = Autodesk.AutoCAD.GraphicsInterface.TransientManager;
using TransientDrawingMode = Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode;

namespace SelleTra;

public partial class StringerFabricationCommands
{
    /// <summary>
    /// Returns true only when the dialog closes with Fabricate. cuts receives the working list even
    /// on cancel, and by then every path that changes it has filtered it to the open range (minX +
    /// .01, maxX - .01), removed duplicates and sorted it.
    /// </summary>
    static bool PickSplits(Editor ed, List<Point2d> pts, double minX, double maxX, List<double> required,
        FabricationSetup setup, Transaction tr, ObjectId sourceId, out List<double> cuts)
    {
        // positions is the working list shared by all the handlers. It is reassigned, not only
        // mutated, and this works because each lambda captures the variable rather than one list
        // instance.
        var positions = new List<double>(required);
        double minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
        // parse normalises without writing back. A cut within .01 of either end is dropped, so for
        // minX 0 and maxX 3000 the values 0.005, 1200, 1200 and 2999.995 give just [1200].
        List<double> parse() => positions.Where(x => x > minX + .01 && x < maxX - .01).Distinct().OrderBy(x => x).ToList();
        var preview = new List<Line>();
        var tm = TransientManager.CurrentTransientManager;
        // Erases every tracked transient guide from the drawing and forgets it, which also removes
        // it from what the preview painter draws.
        Action clear = () =>
        {
            foreach (var l in preview) tm.EraseTransient(l, new IntegerCollection());
            preview.Clear();
        };
        using var form = FabDialog("▪▪Refine stepped cuts by profile", 580, 420);
        form.Controls.Add(new Label { Left = 16, Top = 16, Width = 540, Height = 40, Text = "▪▪Type exact cuts in the column and press Refresh. Drag red guides to refine. Shortened adjoining treads move without changing their residual." });
        var list = new ListBox { Left = 16, Top = 68, Width = 546, Height = 225 };
        form.Controls.Add(list);
        var add = FabButton(form, "▪▪Add cut", 16, 305, 130);
        Control etch = FabButton(form, "▪▪Add cut && etch", 158, 305, 145);
        var remove = FabButton(form, "▪▪Remove selected", 315, 305, 110);
        var ok = FabButton(form, "▪▪Fabricate", 296, 365, 128);
        var cancel = FabButton(form, "▪▪Cancel", 436, 365, 126);
        cancel.DialogResult = DialogResult.Cancel;
        form.CancelButton = cancel;
        ok.DialogResult = DialogResult.OK;
        ok.Enabled = false;
        var view = FabPreview();
        // The preview draws the tracked transient lines plus one fresh vertical line per parsed
        // cut, each reaching 20 units past the profile's Y range on both sides.
        view.Paint += (_, e) => DrawFabProfile(e, view, PreviewPoints(setup.P),
            preview.Concat(parse().Select(x => new Line(new Point3d(x, minY - 20, 0), new Point3d(x, maxY + 20, 0)))), "▪▪Drag red guides to refine cut positions.");
        // Rebuilds everything from positions: it normalises the list, refills the list box,
        // re-adds one transient per cut coloured by the cleat and etch options, and enables
        // Fabricate only when FabProfileBounds accepts the cuts.
        Action refresh = () =>
        {
            clear();
            var valid = parse();
            var cleated = SplitExtensions(setup, view).Checked;
            var etched = SplitEtchings(ed, form, setup, view).Checked;
            positions = [.. valid];
            list.Items.Clear();
            list.Items.AddRange(valid.Select(x => x.ToString("0.####", CultureInfo.InvariantCulture)).Cast<object>().ToArray());
            foreach (var x in valid)
            {
                // The cleat colour wins over the etch colour when both options are checked.
                var line = new Line(new Point3d(x, minY - 20, 0), new Point3d(x, maxY + 20, 0)) { ColorIndex = cleated ? 13 : etched ? 1 : 7 };
                tm.AddTransient(line, TransientDrawingMode.Main, 128, new IntegerCollection());
                preview.Add(line);
            }
            ok.Enabled = FabProfileBounds(ed, setup, valid, sourceId, tr).Valid;
            view.Invalidate();
        };
        // A picked point is accepted only when its X lies strictly inside the profile and more
        // than .02 from every current cut. With a cut at 1200, a pick at 1200.015 is ignored while
        // one at 1200.03 is added.
        add.Click += (_, _) => { var v = parse(); var p = ed.GetPoint(new PromptPointOptions("▪▪Add stepped cut") { BasePoint = new Point3d(minX + 1, minY - 20, 0), UseBasePoint = true }); if (p.Status == PromptStatus.OK && p.Value.X > minX + .01 && p.Value.X < maxX - .01 && !v.Any(x => Math.Abs(x - p.Value.X) <= .02)) { clear(); positions.Add(p.Value.X); refresh(); } };
        // Both picked X values snap to the nearest vertex on the profile's top edge (Y equal to
        // maxY within 1e-6). That set is never empty because maxY comes from pts. Top vertices at
        // 0, 250 and 500 turn picks of 240 and 520 into 250 and 500. The window is rejected when
        // both corners snap to the same X or a cut lies strictly inside it. Otherwise its edges
        // are added as two ColorIndex 5 guides without calling refresh, so in the drawing only
        // these two stay transient.
        etch.Click += (_, _) => { refresh(); if (!FabProfileBounds(ed, setup, positions, sourceId, tr).Valid) return; clear(); var window = new PromptPointOptions("▪▪First point of etch window") { BasePoint = new Point3d(minX + 1, minY - 20, 0), UseBasePoint = true }; var first = ed.GetPoint(window); if (first.Status != PromptStatus.OK) return; var second = ed.GetPoint(new PromptPointOptions("▪▪Opposite corner") { BasePoint = first.Value, UseBasePoint = true }); if (second.Status != PromptStatus.OK) return; var a = first.Value.X; var b = second.Value.X; var vertices = pts.Where(p => Math.Abs(p.Y - maxY) < 1e-6).Select(p => p.X).Distinct().ToArray(); a = vertices.MinBy(x => Math.Abs(x - a)); b = vertices.MinBy(x => Math.Abs(x - b)); if (Math.Abs(a - b) < .01 || positions.Any(x => Math.Min(a, b) < x - 1e-6 && x < Math.Max(a, b) - 1e-6)) return; positions.Add(a); positions.Add(b); positions = positions.Where(x => x > minX + .01 && x < maxX - .01).Distinct().OrderBy(x => x).ToList(); list.Items.Clear(); list.Items.AddRange(positions.Select(x => x.ToString("0.####", CultureInfo.InvariantCulture)).Cast<object>().ToArray()); preview.Add(new Line(new Point3d(a, minY - 20, 0), new Point3d(a, maxY + 20, 0)) { ColorIndex = 5 }); preview.Add(new Line(new Point3d(b, minY - 20, 0), new Point3d(b, maxY + 20, 0)) { ColorIndex = 5 }); tm.AddTransient(preview[^2], TransientDrawingMode.Main, 128, new IntegerCollection()); tm.AddTransient(preview[^1], TransientDrawingMode.Main, 128, new IntegerCollection()); view.Invalidate(new Rectangle(Math.Min(view.Width - 1, Math.Max(0, (int)((Math.Min(a, b) - minX) * 1000) + 12)), 0, Math.Max(1, Math.Min(view.Width, (int)(Math.Abs(b - a) * 1000) + 2)), view.Height)); ok.Enabled = FabProfileBounds(ed, setup, positions, sourceId, tr).Valid; };
        // The selected index maps onto parse() because the list box is always filled from that
        // same filtered, sorted sequence.
        remove.Click += (_, _) => { if (list.SelectedIndex < 0) return; var v = parse().ToList(); v.RemoveAt(list.SelectedIndex); positions = v.ToList(); list.Items.RemoveAt(list.SelectedIndex); refresh(); };
        // These settings replace the text, width and position given at creation, so the bottom row
        // finally reads Add cut, Add etch window, Remove selected.
        etch.Text = "▪▪Add etch window";
        etch.Width = 185;
        remove.Left = 355;
        // The finally block erases the transient guides however the dialog ends, including when it
        // throws.
        try
        {
            // The first refresh drops required positions outside the open range and draws the
            // initial guides before the form appears.
            refresh();
            // Both option pages are passed so that ShowFabDialog appends them after the main tab,
            // extensions first.
            var fabricate = ShowFabDialog(form, "▪▪Fabrication settings", ok, cancel, false, view, SplitEtchings(ed, form, setup, view), SplitExtensions(setup, view)) == DialogResult.OK;
            cuts = positions;
            return fabricate;
        }
        finally { clear(); }
    }
    /// <summary>
    /// Creates a sizable, white, centred form with a fixed 10-point font and no automatic scaling,
    /// so the pixel positions that callers give their controls stay as written. The caller disposes
    /// the form.
    /// </summary>
    static Form FabDialog(string title, int width, int height)
    {
        var form = new Form();
        form.Text = title;
        form.ClientSize = new Size(width, height);
        form.StartPosition = FormStartPosition.CenterParent;
        form.BackColor = Color.White;
        form.Font = new Font("Segoe UI", 10);
        form.FormBorderStyle = FormBorderStyle.Sizable;
        form.MinimizeBox = false;
        form.MaximizeBox = true; form.AutoScaleMode = AutoScaleMode.None;
        return form;
    }

    /// <summary>
    /// Call this after all controls and buttons are on the form, because it moves every control
    /// except ok and cancel into tabs. The tabs span the width less 20 and stop 18 pixels above ok.
    /// For the 580 by 420 cut dialog they are 560 wide and 347 high, and the preview then sits at X
    /// 580 with the client area widened to 920.
    /// </summary>
    static DialogResult ShowFabDialog(Form form, string title, Button ok, Button cancel, bool partSettings = false,
        Control preview = null, TabPage etching = null, TabPage extensions = null)
    {
        int controlsWidth = form.ClientSize.Width;
        var tabs = new TabControl
        { Left = 10, Top = 10, Width = controlsWidth - 20, Height = ok.Top - 18, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        var newTab = new TabPage(title) { BackColor = Color.White, AutoScroll = true };
        tabs.TabPages.Add(newTab);
        var existing = new TabPage("▪▪Existing") { BackColor = Color.White, AutoScroll = true };
        if (partSettings) tabs.TabPages.Add(existing);
        // ToArray takes a snapshot of the collection, because adding a control to a tab page
        // removes it from form.Controls during the loop.
        foreach (var control in form.Controls.Cast<Control>().ToArray())
        {
            // The two buttons stay on the form and are anchored bottom right so they follow a
            // resize.
            if (control == ok || control == cancel) { control.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; continue; }
            int oldTop = control.Top;
            // In part-settings mode, controls from Top 160 down go to the Existing tab and move up
            // 150 pixels, so a control at 196 lands at 46.
            if (partSettings && oldTop >= 160) { existing.Controls.Add(control); control.Top = oldTop - 150; }
            else newTab.Controls.Add(control);
            control.Left = Math.Max(0, control.Left - 8);
        }
        if (extensions is not null) tabs.TabPages.Add(extensions);
        if (etching is not null) tabs.TabPages.Add(etching);
        if (preview is not null)
        {
            // The preview loses its fill docking and is placed beside the tabs, 330 wide and as
            // tall as they are.
            preview.Dock = DockStyle.None; preview.SetBounds(controlsWidth, 10, 330, tabs.Height);
            form.Controls.Add(preview);
            form.ClientSize = new Size(controlsWidth + 340, form.ClientSize.Height);
            // On load the form is clamped to the screen working area less an 8-pixel margin,
            // pinned near the left edge and centred vertically, but never made smaller than its
            // minimum size.
            Action fit = () => { var screen = Screen.FromControl(form).WorkingArea; var height = Math.Max(form.MinimumSize.Height, Math.Min(form.ClientSize.Height, screen.Height - 16)); form.Location = new Point(screen.X + 8, screen.Y + Math.Max(0, (screen.Height - height) / 2)); form.Size = new Size(Math.Max(form.MinimumSize.Width, Math.Min(form.ClientSize.Width, screen.Width - 16)), height); };
            form.Load += (_, _) => fit();
        }
        // The tab control is added after the loop so that it is not moved into itself.
        form.Controls.Add(tabs);
        SideTabs.Enable(form);
        // The result returned is the DialogResult set on whichever of ok or cancel closed the
        // form.
        return Application.ShowModalDialog(form);
    }

    /// <summary>
    /// Adds a 32-pixel-high button to the form at the given position and returns it for wiring.
    /// </summary>
    static Button FabButton(Form form, string text, int x, int y, int width)
    {
        var button = new Button { Text = text, Left = x, Top = y, Width = width, Height = 32 };
        form.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// A white panel that fills its parent and repaints fully on each resize, since the drawing
    /// scales to the panel's size.
    /// </summary>
    static Panel FabPreview()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        panel.Resize += (_, _) => panel.Refresh();
        return panel;
    }

    /// <summary>
    /// Draws nothing for fewer than three points. The scale is the smaller of the horizontal fit
    /// (width less 48) and the vertical fit (height less 75), with each span floored at 1, and Y is
    /// flipped. For a 330 by 400 panel and a 3000 by 1000 profile, zoom is min(282/3000, 325/1000)
    /// = 0.094, so (3000, 0) maps to (306, 348), which leaves the bottom strip free for the
    /// caption.
    /// </summary>
    static void DrawFabProfile(PaintEventArgs e, Control panel, IList<Point2d> pts, IEnumerable<Line> guides, string caption)
    {
        if (pts.Count < 3) return;
        double minX = pts.Min(p => p.X), minY = pts.Min(p => p.Y);
        double zoom = Math.Min(Math.Max(1, panel.Width - 48) / Math.Max(1, pts.Max(p => p.X) - minX), Math.Max(1, panel.Height - 75) / Math.Max(1, pts.Max(p => p.Y) - minY));
        Func<double, double, PointF> point = (x, y) => new((float)((x - minX) * zoom + 24), (float)(panel.Height - ((y - minY) * zoom + 52)));
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        e.Graphics.DrawPolygon(Pens.SteelBlue, pts.Select(p => point(p.X, p.Y)).ToArray());
        // Only ColorIndex 2 and 6 get their own pens. Every other guide colour is drawn dark cyan.
        foreach (var l in guides) e.Graphics.DrawLine(l.ColorIndex == 2 ? Pens.DarkOrange : l.ColorIndex == 6 ? Pens.DeepPink : Pens.DarkCyan, point(l.StartPoint.X, l.StartPoint.Y), point(l.EndPoint.X, l.EndPoint.Y));
        e.Graphics.DrawString(caption, panel.Font, Brushes.Black, 12, panel.Height - 29);
    }

    /// <summary>
    /// Flattens the polyline for drawing. A straight segment contributes only its start vertex,
    /// while a segment with a nonzero bulge is sampled at 24 evenly spaced parameters, so four
    /// vertices with one arc give 27 points.
    /// </summary>
    static List<Point2d> PreviewPoints(Polyline profile)
    {
        var r = new List<Point2d>();
        for (int i = 0; i < profile.NumberOfVertices; i++)
        { int n = Math.Abs(profile.GetBulgeAt(i)) > 1e-9 ? 24 : 1; for (int j = 0; j < n; j++) { var x = profile.GetPointAtParameter(i + j / (double)n); r.Add(new(x.X, x.Y)); } }
        return r;
    }

    /// <summary>
    /// Returns false on cancel or when the view confirmation is declined, leaving the out values at
    /// their defaults. cleats and treads are set only when export is true, and start and end stay 0
    /// when existing is true.
    /// </summary>
    static bool FabPartOptions(string title, ObjectId sourceId, bool rolled, bool existing, bool export,
        out bool cleats, out bool treads, out string side, out int part, out double thickness, out int quantity, out double start, out double end)
    {
        side = "▪▪OUTSIDE ▪▪EDGE"; part = quantity = 1; thickness = 10; start = end = 0;
        cleats = treads = false;
        // The profile is cloned so the preview paints its own copy, which is disposed together
        // with the dialog.
        using var tr = sourceId.Database.TransactionManager.StartTransaction();
        using var profile = (Polyline)((Polyline)tr.GetObject(sourceId, OpenMode.ForRead)).Clone();
        using var form = FabDialog(title, 460, 355);
        Action<string, int> label = (text, y) => form.Controls.Add(new Label { Left = 16, Top = y + 2, Width = 250, Text = text });
        // Callers clamp the initial value into min and max first, because the initializer assigns
        // Value after the range.
        Func<int, decimal, decimal, decimal, int, NumericUpDown> makeNumeric = (y, min, max, value, decimals) => { var n = new NumericUpDown { Left = 250, Top = y, Width = 185, Minimum = min, Maximum = max, Value = value, DecimalPlaces = decimals, Increment = 1 }; n.Minimum = Math.Min(min, n.Value); n.Maximum = Math.Max(max, n.Value); form.Controls.Add(n); return n; };
        var sourceEntity = (Entity)tr.GetObject(sourceId, OpenMode.ForRead); var viewName = ViewCaption(tr, sourceEntity); bool uphillLeft = UphillLeft(tr, sourceEntity);
        form.Controls.Add(new Label { Left = 16, Top = 292, Width = 420, Height = 18, Text = "▪▪Profile under review: " + viewName });
        // Stored defaults have the form side;part;thickness;quantity, are parsed with the
        // invariant culture and are used only when all four fields are present. A failed TryParse
        // leaves 0, which the clamps below raise to the minimum, so a part field of abc becomes 1.
        var defaults = (Workflow.Get(tr, sourceEntity, "▪▪FC_Defaults") ?? "▪▪OUTSIDE ▪▪EDGE;1;10;1").Split(';'); int initialPart = 1, initialQty = 1; decimal initialThickness = 10;
        if (defaults.Length == 4) { int.TryParse(defaults[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out initialPart); decimal.TryParse(defaults[2], NumberStyles.Number, CultureInfo.InvariantCulture, out initialThickness); int.TryParse(defaults[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out initialQty); }
        label("▪▪Side", 16);
        var sideBox = new ComboBox { Left = 250, Top = 16, Width = 185, DropDownStyle = ComboBoxStyle.DropDownList };
        sideBox.Items.AddRange(new object[] { "▪▪OUTSIDE ▪▪EDGE", "▪▪INSIDE ▪▪EDGE" });
        sideBox.SelectedIndex = defaults[0] == "▪▪INSIDE ▪▪EDGE" ? 1 : 0;
        form.Controls.Add(sideBox);
        label("▪▪Part ▪▪number", 52);
        var partBox = makeNumeric(52, 1, 999999, Math.Max(1, Math.Min(999999, initialPart)), 0);
        label("▪▪Thickness (mm)", 88);
        var thicknessBox = makeNumeric(88, .001M, 1000, Math.Max(.001M, Math.Min(1000, initialThickness)), 3);
        label("▪▪Quantity", 124);
        var qtyBox = makeNumeric(124, 1, 999999, Math.Max(1, Math.Min(999999, initialQty)), 0);
        label("▪▪Fabrication mode", 160);
        var mode = new ComboBox { Left = 250, Top = 160, Width = 185, DropDownStyle = ComboBoxStyle.DropDownList };
        mode.Items.AddRange(new object[] { "▪▪Flat", "▪▪Rolled" });
        mode.SelectedIndex = rolled ? 1 : 0;
        form.Controls.Add(mode);
        label("▪▪Rolled grip start X (mm)", 196);
        // Grip positions start at 300 in rolled mode and are limited to the range 0 to 2960.
        var startBox = makeNumeric(196, 0M, 2960M, rolled ? 300M : 0M, 2);
        label("▪▪Rolled grip end X (mm)", 232);
        var endBox = makeNumeric(232, 0M, 2960M, rolled ? 300M : 0M, 2);
        // The grip boxes become editable only in rolled mode, and never when the geometry is
        // preserved.
        mode.SelectedIndexChanged += (_, _) => startBox.Enabled = endBox.Enabled = mode.SelectedIndex == 1 && !existing;
        if (existing) { mode.Enabled = startBox.Enabled = endBox.Enabled = false; form.Controls.Add(new Label { Left = 16, Top = 270, Width = 420, Height = 25, Text = "▪▪Preserved geometry locks fabrication mode and grip positions." }); }
        var ok = FabButton(form, "▪▪OK", 223, 310, 100);
        var cancel = FabButton(form, "▪▪Cancel", 335, 310, 100);
        ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel; form.AcceptButton = ok; form.CancelButton = cancel;
        var view = FabPreview();
        // The grip guides and the caption both depend on the same check: rolled mode with 0 <=
        // start <= end <= 2960.
        view.Paint += (_, e) => DrawFabProfile(e, view, PreviewPoints(profile), Workflow.ModeGuideLines(mode.SelectedIndex == 1 && startBox.Value >= 0 && endBox.Value >= startBox.Value && endBox.Value <= 2960, (double)startBox.Value, (double)endBox.Value), mode.SelectedIndex == 1 && startBox.Value >= 0 && endBox.Value >= startBox.Value && endBox.Value <= 2960 ? "▪▪Orange and magenta lines show grip positions." : "▪▪Guided mode with valid start and end is required.");
        startBox.ValueChanged += (_, _) => view.Refresh();
        endBox.ValueChanged += (_, _) => view.Refresh();
        var etchPage = new TabPage("▪▪Simple etchings") { BackColor = Color.White };
        // Preserved geometry forces both etch options on. Otherwise they start from the
        // class-level etchCleats and etchSteelTreads settings.
        var cleat = new CheckBox { Left = 12, Top = 20, Width = 390, Text = "▪▪Etch entry and outlet staircase extension cleats on #STR_CUT_STEPS", Checked = existing || etchCleats };
        var uniform = new CheckBox { Left = 12, Top = 55, Width = 390, Text = "▪▪Etch steel treads on #STR_CUT_STEPS_UNIFORM", Checked = existing || etchSteelTreads };
        etchPage.Controls.Add(cleat);
        etchPage.Controls.Add(uniform);
        etchPage.Controls.Add(new Label { Left = 12, Top = 95, Width = 390, Height = 65, Text = "▪▪Each checked set is disabled if its secondary splits already occupy more than 5% of the perimeter." });
        // The etch page is shown, and kept, only for exports.
        if (!export) etchPage.Dispose();
        if (ShowFabDialog(form, "▪▪Part setup", ok, cancel, true, view, export ? etchPage : null) != DialogResult.OK) return false;
        // An export whose view caption lacks the expected prefix needs an explicit OK in a warning
        // box whose default button is Cancel.
        if (export && !viewName.StartsWith("▪▪V1", StringComparison.Ordinal) && MessageBox.Show("▪▪Profile under review: " + viewName + "▪▪. Confirm the profile orientation.", "▪▪Confirm view", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return false;
        if (export)
        {
            cleats = cleat.Checked;
            treads = uniform.Checked;
        }
        side = (string)sideBox.SelectedItem; part = (int)partBox.Value; thickness = (double)thicknessBox.Value; quantity = (int)qtyBox.Value;
        if (!existing) { start = (double)startBox.Value; end = (double)endBox.Value; }
        return true;
    }
    /// <summary>
    /// Rebuilds the custom fixing circles owned by blank from the set's CustomFixing children, and
    /// does nothing when the serialized set matches the definition last recorded on link.
    /// Blank-owned fixings on GFA_FIXINGS that carry a notch type are replaced; those without one
    /// are preserved and must not be overlapped. If any circle fails its checks, the method throws
    /// before erasing anything, so the old fixings and the recorded definition stay as they were.
    /// </summary>
    static void RefreshBlankFixings(Database db, Transaction tr, BlockTableRecord space, ObjectId[] ids, Polyline blank, Polyline clipped, XElement set, XElement link)
    {
        string definition = BalustradeFixingLink.SerializeChildXml(set);
        if (((string)link.Attribute("WELROZO_CustomFixingDef") ?? "▪▪OUTSIDE ▪▪EDGE;1;10;1") == definition) return;
        var handle = blank.Handle.ToString(); var existing = new List<Entity>(); var protectedEntities = new List<Entity>();
        foreach (var id in ids)
        {
            // Only live entities in ids that are on GFA_FIXINGS and tagged with this blank's
            // handle count as its fixings.
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Entity e || e.Layer != "GFA_FIXINGS" || Persistence.Get(tr, e, "WELROZO_OwnerHandle") != handle) continue;
            if (Persistence.Get(tr, e, "WELROZO_NotchType") != null) existing.Add(e); else protectedEntities.Add(e);
        }
        var created = new List<Entity>();
        // The finally block disposes each circle that was never appended to the database, which
        // after an exception means all of them.
        try
        {
            var configured = set.Element("CustomFixing");
            if (configured != null)
                foreach (var item in configured.Elements())
                {
                    var circle = (Circle)MirrorHelpers.MirrorIfMarked(ReadCut(item, Workflow.ReadDouble(set, "X1pl", 0), Workflow.ReadDouble(set, "X2ph", 0)), set);
                    created.Add(circle);
                    var c = circle.Center;
                    // A circle lying wholly outside the link's X1pl to X2ph range is dropped. A
                    // centre at X 50 with radius 10 ends at 60, which is before an X1pl of 100.
                    if (c.X + circle.Radius < Workflow.ReadDouble(link, "X1pl", 0) || c.X - circle.Radius > Workflow.ReadDouble(link, "X2ph", 0))
                    {
                        created.RemoveAt(created.Count - 1); circle.Dispose(); continue;
                    }
                    // Containment is checked against the clipped glass before the link's shift,
                    // and against the blank after it.
                    if (!ContainsCut(clipped, circle)) throw new ArgumentException("▪▪Configured fixing is outside the fabrication glass.");
                    circle.TransformBy(Matrix3d.Displacement(new Vector3d(Workflow.ReadDouble(link, "X_Shift", 0), Workflow.ReadDouble(link, "Y_Shift", 0), 0)));
                    // The overlap test compares bounding boxes, and edges that only touch count as
                    // overlapping.
                    if (!ContainsCut(blank, circle) || protectedEntities.Any(o => { var a = o.GeometricExtents; var b = circle.GeometricExtents; return a.MinPoint.X <= b.MaxPoint.X && b.MinPoint.X <= a.MaxPoint.X && a.MinPoint.Y <= b.MaxPoint.Y && b.MinPoint.Y <= a.MaxPoint.Y; }))
                        throw new ArgumentException("▪▪Configured fixing is outside the blank or overlaps a preserved fixing.");
                }
            if (created.Count > 0) EnsureLayer(tr, db, "GFA_FIXINGS");
            // Old notch fixings are erased only after every new circle has passed validation.
            foreach (var e in existing) { e.UpgradeOpen(); e.Erase(); }
            var write = (BlockTableRecord)tr.GetObject(space.ObjectId, OpenMode.ForWrite);
            foreach (var e in created)
            {
                // Colour 256 means ByLayer. The owner handle and the custom notch type let the
                // next refresh find and replace these circles.
                write.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); e.Layer = "GFA_FIXINGS"; e.ColorIndex = 256;
                Persistence.Set(tr, e, "WELROZO_OwnerHandle", handle); Persistence.Set(tr, e, "WELROZO_NotchType", "▪▪CUSTOM");
            }
            // Recording the definition makes a later call with the same set return early.
            link.SetAttributeValue("WELROZO_CustomFixingDef", definition);
        }
        finally { foreach (var e in created) if (e.ObjectId.IsNull) e.Dispose(); }
    }
}
