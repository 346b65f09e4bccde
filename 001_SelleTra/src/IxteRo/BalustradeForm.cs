/*
 * A modeless-style dialog for laying out repeated infill definitions along a sloping balustrade
 * development, previewing them as transient graphics, and writing the result back to the drawing
 * as XML. Every control edit calls Schedule, which restarts a 250 ms timer. When it fires,
 * Generate runs Evaluate to build a Layout from the attached development, the infill types and the
 * options XML, then draws cloned entities and repaints the sketch strip. Buttons run through Act,
 * so failures land in the status label. The picking and loading flags pause this loop during
 * editor prompts and bulk control updates. Create serialises the options and types in the same
 * shape that LoadOptionsAndTypes reads back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using SelleTra;

namespace IxteRo
{
    /// <summary>
    /// Holds the whole working state of one balustrade infill set: the attached development and
    /// plan route, the ordered definitions, the last evaluated layout and the transient preview
    /// entities it owns.
    /// </summary>
    public sealed class BalustradeForm : Form
    {
        private readonly Document doc;
        /// <summary>
        /// Sloping development that stations and runs are measured along; replaced only in
        /// AttachSet and disposed when replaced or when the form closes.
        /// </summary>
        private Development development;
        /// <summary>
        /// Horizontal projection route; Evaluate and Paint use it only when its Length is within
        /// 0.05 of development.Run.
        /// </summary>
        private Route plan;
        /// <summary>
        /// Ordered definitions; the definition at index i is addressed by the letter 'A' + i, so
        /// the list is capped at 26 by the capture and load paths.
        /// </summary>
        private List<Infill> types = new List<Infill>();
        /// <summary>
        /// Starts as the current UCS and is reset to identity once a set is attached; picked points
        /// are moved into it with its inverse before being stationed.
        /// </summary>
        private Matrix3d frame;
        private ListBox infills, presets;
        private TextBox typeName, pattern, presetName;
        private NumericUpDown width, gap, startOffset, endOffset, planZ;
        private ComboBox startRef, endRef, startMode, endMode;
        private CheckBox mapped, live, levelExtensions;
        private Label pathStatus, planStatus, status;
        private Button apply;
        private Panel sketch;
        /// <summary>
        /// loading suppresses Schedule while LoadOptions sets many controls at once; picking
        /// suppresses it while the editor has focus, so no preview is rebuilt in the middle of a
        /// prompt.
        /// </summary>
        private bool loading, picking;
        /// <summary>
        /// Stations picked on the development; they only count when the matching reference combo is
        /// at index 1 and the has-flag is set.
        /// </summary>
        private double startPicked, endPicked;
        private bool hasStart, hasEnd;
        /// <summary>
        /// Last successful Evaluate result, or null after any failure; Paint draws nothing while it
        /// is null.
        /// </summary>
        private Layout layout;
        /// <summary>
        /// Transient entities owned by the form; Clear erases and disposes every one of them.
        /// </summary>
        private readonly List<Entity> preview = new List<Entity>();
        /// <summary>
        /// One-shot debounce timer: it is stopped in OnTick, so each burst of edits yields a single
        /// Generate.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer =
            new System.Windows.Forms.Timer();
        /// <summary>
        /// Identity written into the emitted XML: a fresh GUID in "N" format (32 hex digits, no
        /// hyphens) for a new set, or the saved Id when an existing set is edited.
        /// </summary>
        private string instance;
        /// <summary>
        /// Id of the attached development set; null until AttachSet or LoadOptionsAndTypes stores
        /// one.
        /// </summary>
        private string linkedDevelopment;
        /// <summary>
        /// Previously saved element (null for a new set), handed to LiveInfills.Emit together with
        /// the new data.
        /// </summary>
        private System.Xml.Linq.XElement old;
        private ObjectId space;
        private CheckBox fixToHandrail, captureAxis;
        private const string InfillLayer = "IXTERO";
        private const string PlanLayer = "IXTERO-3D";
        private const string BreakLayer = "NORVARO-BREAKS";
        /// <summary>
        /// Builds every control and wires its change event to Schedule, then restores presets and
        /// any saved state; the first preview is requested on Shown.
        /// </summary>
        public BalustradeForm(Document document, System.Xml.Linq.XElement saved)
        {
            // The UCS is captured before any prompt can change it, so that points picked later are
            // related to the frame the dialog opened with.
            doc = document; frame = doc.Editor.CurrentUserCoordinateSystem;
            space = doc.Database.CurrentSpaceId; old = saved;
            instance = saved == null
                ? Guid.NewGuid().ToString("N")
                : (string)saved.Attribute("Id");
            base.Text = "Balustrade";
            ClientSize = new Size(1080, 800); AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);
            var tabs = new TabControl { Left = 12, Top = 12, Width = 836,
                Height = 510 };
            Controls.Add(tabs);
            var infillPage = new TabPage("Infill types");
            tabs.TabPages.Add(infillPage);
            Button(infillPage, 18, 22, 320, "Capture start-to-end infill…",
                TestHandrail);
            Label(infillPage, 18, 82, 765, 180,
                "Capture defines the profile along the selected path. Add several definitions for a thicker rail, a pattern strip or a special opening. Anything longer than the bay can never be placed, so that is checked immediately.");
            var saveTypes = new TabPage("Infills");
            tabs.TabPages.Add(saveTypes);
            Button(saveTypes, 18, 22, 330, "Save selected in library…",
                ShowSourceLink);
            Label(saveTypes, 18, 82, 770, 240,
                "Definitions are stored as .jsdinfill files. Loading copies the geometry into the drawing, so the result remains self-contained and can be saved as a balustrade library preset.");
            // Index 2 is the "2. Infill pattern" page, because AddRange below inserts step2 ahead
            // of step1; that page holds the Open / load button.
            Button(saveTypes, 18, 348, 330, "Load .jsdinfill…",
                delegate { tabs.SelectedIndex = 2; });
            var step1 = new TabPage("1. Layout path");
            var step2 = new TabPage("2. Infill pattern");
            var step3 = new TabPage("3. Plan / 3D");
            var step4 = new TabPage("Balustrades");
            // Tab order becomes Infill types, Infills, 2, 1, 3, Balustrades; any code that selects
            // a tab by index depends on this order.
            tabs.TabPages.AddRange(new[] { step2, step1, step3, step4 });
            Button(step1, 18, 18, 230, "Set / replace sloping path…",
                SetAxis);
            pathStatus = Label(step1, 264, 22, 535, 55,
                "A legacy .jsdbal has no default path. Capture or load the sloping line before drawing an infill sequence.");
            Label(step1, 18, 84, 780, 35,
                "A .jsdbal legacy or manual balustrade opens in this same dialog but has no default path. Capture its sloping line; the preview will not be mapped until this starting reference exists.");
            startRef = Combo(step1, 18, 132, 230, "Start reference",
                "Top of handrail", "Development (picked)");
            startMode = Combo(step1, 275, 132, 180, "Start detail", "Centre", "Edge");
            startOffset = Nud(step1, 492, 132, 130, "Start ± along (mm)", 0,
                -1000000, 1000000);
            Button(step1, 651, 153, 150, "Pick…",
                delegate { PickPoint(true); });
            endRef = Combo(step1, 18, 219, 230, "End reference", "Top of handrail",
                "Development (picked)");
            endMode = Combo(step1, 275, 219, 180, "End detail", "Centre", "Edge");
            endOffset = Nud(step1, 492, 219, 130, "End ± along (mm)", 0,
                -1000000, 1000000);
            Button(step1, 651, 240, 150, "Pick…",
                delegate { PickPoint(false); });
            // The minimum of 0.001 keeps the pitch strictly positive.
            gap = Nud(step1, 18, 309, 195, "Pitch / spacing (mm)", 95, .001M, 100000);
            pattern = Text(step1, 245, 309, 350, "Repeat letters / gaps",
                "A, gap");
            // Its value is copied onto development.LevelExtensions in Evaluate just before each
            // build.
            levelExtensions = new CheckBox { Left = 18, Top = 382, Width = 780,
                Text = "Elongate every sloping infill to a vertical joint with the preceding or following landing",
                Checked = true };
            step1.Controls.Add(levelExtensions);
            levelExtensions.CheckedChanged += delegate { Schedule(); };
            Label(step1, 18, 421, 780, 55,
                "Gap is centre-to-centre spacing, not clear opening. Pattern letters refer to the definitions on the Infill types tab, in their order. A gap is entered as a dash or blank token, so B - C means B, gap, C.");
            infills = new ListBox { Left = 18, Top = 18, Width = 390, Height = 195 };
            step2.Controls.Add(infills);
            infills.SelectedIndexChanged += delegate { Sync(); };
            typeName = Text(step2, 435, 18, 350, "Definition name", "Fill");
            width = Nud(step2, 435, 94, 200, "Installed width (mm)", 12,
                .001M, 100000);
            Button(step2, 652, 115, 140, "Apply metadata",
                Apply);
            Button(step2, 18, 226, 220, "Capture / add",
                CaptureInfill);
            Button(step2, 253, 226, 155, "Delete selected",
                Delete);
            Button(step2, 435, 226, 170, "Save selected…",
                Save);
            Button(step2, 620, 226, 175, "Open / load…",
                Load);
            Label(step2, 18, 284, 780, 120,
                "Installed width must be at least the measured definition. If it is larger, standing sheet is centred, stated and anchored to the lower edge of any sloping definition. Raking infills stay tangent to their captured rail and are cut to its boundary.");
            Button(step3, 18, 18, 230, "Generate plan / 3D",
                UseLinkedModel);
            planStatus = Label(step3, 264, 22, 535, 68,
                "Development lengths must agree within 50 mm. A skew deviation shows the scale to use; it is never baked silently.");
            // Users cannot toggle it; AttachSet checks it whenever a set is attached, and
            // LoadOptions may restore a saved false.
            mapped = new CheckBox { Left = 18, Top = 114, Width = 780,
                Text = "Generate mapped 3D copy",
                Checked = true, Enabled = false };
            step3.Controls.Add(mapped);
            mapped.CheckedChanged += delegate { Schedule(); };
            planZ = Nud(step3, 18, 158, 225, "Plan Z (mm)", 0,
                -1000000, 1000000);
            Label(step3, 18, 246, 780, 132,
                "Z never returns to origin. At the default 0 the top of infill matches the handrail top; changing Plan Z moves the whole opening by that amount. The 3D copy starts at the axis start RL and follows its fall and rise.");
            Label(step3, 18, 390, 780, 58,
                "Ribbon X is distance along the drawing X band; Ribbon Y is Length on axis, not a vertical offset. Apply toggles UCS W ↔ Object World using this route's own frame.");
            presets = new ListBox { Left = 18, Top = 18, Width = 390, Height = 285 };
            step4.Controls.Add(presets);
            presetName = Text(step4, 435, 18, 350, "Preset folder name",
                "Balustrade pattern");
            Button(step4, 435, 100, 170, "Save folder preset…",
                SavePreset);
            Button(step4, 620, 100, 175, "Open selected preset",
                LoadPreset);
            Label(step4, 435, 162, 355, 138,
                "Saves pattern, offsets, references, geometry and linked physical definition paths. Presets remain editable without losing this drawing's colour or composite record.");
            // captureAxis is passed to Store.Capture; both flags are also written to and restored
            // from the options XML.
            captureAxis = new CheckBox { Left = 18, Top = 420, Width = 760,
                Text = "Capture sloping line as the axis" };
            step2.Controls.Add(captureAxis);
            fixToHandrail = new CheckBox { Left = 18, Top = 460, Width = 760,
                Text = "Fix repeat targets to the stored rail axis" };
            step2.Controls.Add(fixToHandrail);
            // Each iteration hooks its own check box, so either box reschedules the preview.
            foreach (var check in new[] { captureAxis, fixToHandrail })
                check.CheckedChanged += delegate { Schedule(); };
            sketch = new Panel { Left = 12, Top = 533, Width = 836, Height = 105,
                BackColor = Color.FromArgb(25, 31, 40) };
            Controls.Add(sketch);
            sketch.Paint += Paint;
            status = Label(this, 14, 645, 825, 38, "Ready.");
            live = new CheckBox { Left = 14, Top = 694, Width = 240, Text = "Live preview",
                Checked = true }; Controls.Add(live); live.CheckedChanged += delegate { Schedule(); };
            apply = Button(this, 607, 684, 110, "Apply", Create);
            var cancel = Button(this, 733, 684, 110, "Cancel",
                delegate { Close(); });
            CancelButton = cancel;
            BalustradeWindow.Enable(this, tabs, sketch, status, live, apply, cancel);
            // 250 ms debounce: an edit inside that window restarts the countdown instead of adding
            // a second rebuild.
            timer.Interval = 250; timer.Tick += OnTick;
            // Transients are erased while the form still exists; the timer and the owned
            // development and route are disposed only after the form has closed.
            FormClosing += delegate { timer.Stop(); Clear(); };
            FormClosed += delegate { timer.Dispose();
                if (development != null) development.Dispose();
                if (plan != null) plan.Dispose(); };
            foreach (var changed in new[] { startRef, endRef, startMode, endMode })
                changed.SelectedIndexChanged += delegate { Schedule(); };
            foreach (var changed in new[] { gap, startOffset, endOffset, planZ })
                changed.ValueChanged += delegate { Schedule(); };
            pattern.TextChanged += delegate { Schedule(); };
            RefreshPresets();
            // Restoring a saved set may throw, for example when it has no linked path, and the
            // exception then leaves the constructor.
            if (saved != null) LoadOptionsAndTypes(saved);
            // Guarantees a first preview once the dialog is visible, even if nothing was edited.
            Shown += delegate { Schedule(); };
        }
        /// <summary>
        /// Adds a label to the parent and returns it so callers can keep a reference, for example
        /// to update status text.
        /// </summary>
        private static Label Label(Control parent, int left, int top, int width,
            int height, string text)
        {
            var item = new Label { Left = left, Top = top, Width = width,
                Height = height, Text = text };
            parent.Controls.Add(item); return item;
        }
        /// <summary>
        /// Every button action goes through Act, so an exception becomes a status message rather
        /// than an unhandled error.
        /// </summary>
        private Button Button(Control parent, int left, int top, int width,
            string text, Action action)
        {
            var item = new Button { Left = left, Top = top, Width = width,
                Height = 34, Text = text };
            parent.Controls.Add(item); item.Click += delegate { Act(action); }; return item;
        }
        /// <summary>
        /// Draws a caption label, then a drop-down list 25 px below it; selecting index 0 means
        /// SelectedIndex is never -1 for these combos.
        /// </summary>
        private static ComboBox Combo(Control parent, int left, int top, int width,
            string text, params string[] items)
        {
            Label(parent, left, top, width, 22, text);
            var item = new ComboBox { Left = left, Top = top + 25, Width = width,
                DropDownStyle = ComboBoxStyle.DropDownList };
            item.Items.AddRange(items); item.SelectedIndex = 0; parent.Controls.Add(item);
            return item;
        }
        /// <summary>
        /// Caption label, then a three-decimal spinner 27 px below it; the value must lie in
        /// [minimum, maximum] or NumericUpDown throws.
        /// </summary>
        private static NumericUpDown Nud(Control parent, int left, int top, int width,
            string text, decimal value,
            decimal minimum, decimal maximum)
        {
            Label(parent, left, top, width + 10, 24, text);
            var item = new NumericUpDown { Left = left, Top = top + 27, Width = width,
                DecimalPlaces = 3, Minimum = minimum, Maximum = maximum, Value = value };
            parent.Controls.Add(item); return item;
        }
        /// <summary>
        /// Caption label with a text box 26 px below it, pre-filled with value.
        /// </summary>
        private static TextBox Text(Control parent, int left, int top, int width,
            string title, string value)
        {
            Label(parent, left, top, width, 23, title);
            var item = new TextBox { Left = left, Top = top + 26, Width = width,
                Text = value };
            parent.Controls.Add(item); return item;
        }
        /// <summary>
        /// Stops any pending preview so it cannot run during the action. On success the preview is
        /// rescheduled, because many actions change state while picking is set and their own
        /// Schedule calls were ignored.
        /// </summary>
        private void Act(Action action)
        {
            timer.Stop();
            try { action(); Schedule(); }
            catch (Exception error)
            { status.ForeColor = Color.Firebrick; status.Text = error.Message;
              doc.Editor.WriteMessage("\nWELROZO Balustrade error: " + error);
              MessageBox.Show(this, error.Message, "Balustrade");
              Schedule(); }
        }
        /// <summary>
        /// Restarting the timer on each call is the debounce: three edits 100 ms apart give one
        /// Generate 250 ms after the last edit.
        /// </summary>
        private void Schedule()
        {
            if (loading || picking || IsDisposed) return;
            timer.Stop(); timer.Start();
        }
        /// <summary>
        /// The picking check covers a tick that was already queued when a prompt began.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            timer.Stop();
            if (!picking) Generate();
        }
        private Route Sequence(bool developmentSeries)
        {
            picking = true; Clear();
            try
            {
                PromptSelectionResult selected;
                PromptPointResult point;
                using (doc.Editor.StartUserInteraction(Handle))
                {
                    selected = doc.Editor.GetSelection(
                        new PromptSelectionOptions
                        { MessageForAdding = developmentSeries
                            ? "\nSelect overlapping infill definitions along the sloping path"
                            : "\nSelect infill definitions along the sloped balustrade rail" },
                        new SelectionFilter(new[]
                        { new TypedValue((int)DxfCode.Start, "LWPOLYLINE") }));
                    if (selected.Status != PromptStatus.OK) return null;
                    point = doc.Editor.GetPoint("\nPick the series start point");
                    if (point.Status != PromptStatus.OK) return null;
                }
                var curves = new List<Curve>();
                try
                {
                    using (var transactions = doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (var id in selected.Value.GetObjectIds())
                        {
                            var curve = (Curve)transactions.GetObject(id, OpenMode.ForRead)
                                .Clone();
                            if (developmentSeries) curve.TransformBy(frame.Inverse());
                            curves.Add(curve);
                        }
                        transactions.Commit();
                    }
                    return Route.Join(curves, developmentSeries
                        ? point.Value.TransformBy(frame.Inverse()) : point.Value);
                }
                catch
                {
                    foreach (var curve in curves) if (!curve.IsDisposed) curve.Dispose();
                    throw;
                }
            }
            finally { picking = false; }
        }
        /// <summary>
        /// Transients are cleared and picking is set before focus moves to the editor. Schedule is
        /// called only after the finally block, because it returns early while picking is true.
        /// </summary>
        private void SetAxis()
        {
            picking = true; Clear();
            try
            {
                System.Xml.Linq.XElement model;
                using (doc.Editor.StartUserInteraction(Handle))
                    model = Commands.PickBalustrade();
                if (model != null) AttachSet(model);
            }
            finally { picking = false; }
            Schedule();
        }
        /// <summary>
        /// Re-reads the stored set for the current linked Id and attaches it again, so the
        /// development and route are rebuilt from the drawing's present data.
        /// </summary>
        private void UseLinkedModel()
        {
            if (linkedDevelopment == null)
                throw new ArgumentException(
                    "Capture or load a sloping path before gathering infill definitions.");
            AttachSet(SelleTra.Workflow.ReadSet(doc.Database, linkedDevelopment));
            Schedule();
        }
        /// <summary>
        /// Turns a picked point into a station on the development and switches the matching
        /// reference to "Development (picked)". That combo change is ignored while picking is set;
        /// Act's Schedule afterwards regenerates the preview.
        /// </summary>
        private void PickPoint(bool start)
        {
            if (development == null) throw new ArgumentException(
                "Set the sloping path before picking a station.");
            picking = true;
            try
            {
                using (doc.Editor.StartUserInteraction(Handle))
                {
                    var picked = doc.Editor.GetPoint(start
                        ? "\nPick start infill location on the 3D balustrade"
                        : "\nPick end infill location on the 3D balustrade");
                    if (picked.Status != PromptStatus.OK) return;
                    // With a linked set, the raw pick goes through MirrorHelpers.MirrorPoint with
                    // that set before being stationed; without one it is used as picked.
                    var point = linkedDevelopment == null ? picked.Value :
                        Stairs.MirrorHelpers.MirrorPoint(SelleTra.Workflow.ReadSet(
                            doc.Database, linkedDevelopment), picked.Value);
                    var station = development.Station(point.TransformBy(frame.Inverse()));
                    if (start) { startPicked = station; hasStart = true;
                        startRef.SelectedIndex = 1; }
                    else { endPicked = station; hasEnd = true; endRef.SelectedIndex = 1; }
                }
            }
            finally { picking = false; }
        }
        /// <summary>
        /// The 26-letter limit is checked before prompting, so the user is not asked to select
        /// geometry that could not be added, and checked again before the capture is appended.
        /// </summary>
        private void CaptureInfill()
        {
            if (types.Count >= 26)
                throw new ArgumentException(
                    "Only 26 infill definitions can be addressed by A to Z. Remove one or split the current sequence first.");
            picking = true; Clear(); Infill captured;
            try
            {
                captured = Store.Capture(doc, this,
                    string.IsNullOrWhiteSpace(typeName.Text) ? "Fill"
                    : typeName.Text.Trim(), captureAxis.Checked);
            }
            finally { picking = false; }
            // A null capture (for example a cancelled prompt) leaves the list unchanged.
            if (captured == null) return;
            if (types.Count >= 26)
                throw new ArgumentException(
                    "Only 26 infill definitions can be addressed by A to Z. Remove one or split the current sequence first.");
            types.Add(captured); Refresh();
            // Selects the new entry, which fires Sync and loads its name and width into the
            // editors.
            infills.SelectedIndex = types.Count - 1;
        }
        /// <summary>
        /// Rebuilds the list as "letter  definition" and restores the previous selection clamped to
        /// range: with 3 items and index 3 previously selected the result is 2; with -1 it becomes
        /// 0.
        /// </summary>
        private void Refresh()
        {
            int selected = infills.SelectedIndex; infills.Items.Clear();
            for (int i = 0; i < types.Count; i++)
                infills.Items.Add(((char)('A' + i)) + "  " + types[i]);
            if (types.Count > 0) infills.SelectedIndex = Math.Max(0,
                Math.Min(selected, types.Count - 1));
        }
        /// <summary>
        /// Copies the selected definition into the editors; the width must fit the spinner range of
        /// 0.001 to 100000, or the assignment throws.
        /// </summary>
        private void Sync()
        {
            if (infills.SelectedIndex < 0) return;
            var type = types[infills.SelectedIndex];
            typeName.Text = type.Name; width.Value = (decimal)type.Width;
        }
        /// <summary>
        /// Writes the edited name and installed width to the selected definition. The width may not
        /// fall below Measured by more than 0.001: with Measured 12.0005, an entry of 12.000 is
        /// accepted.
        /// </summary>
        private void Apply()
        {
            if (infills.SelectedIndex < 0) throw new ArgumentException(
                "Select an infill definition first.");
            var type = types[infills.SelectedIndex];
            if ((double)width.Value < type.Measured - .001)
                throw new ArgumentException(
                    "Installed width cannot be smaller than measured width "
                    + type.Measured.ToString("0.###") + " without omitting geometry.");
            type.Width = (double)width.Value;
            type.Name = typeName.Text.Trim(); Refresh();
        }
        /// <summary>
        /// Later definitions shift down one letter, so existing pattern text that used them now
        /// points at different definitions.
        /// </summary>
        private void Delete()
        {
            if (infills.SelectedIndex < 0) return;
            types.RemoveAt(infills.SelectedIndex); Refresh();
        }
        /// <summary>
        /// Replaces each run of invalid file-name characters with a dash ("a/b" becomes "a-b") and
        /// rejects names that end up empty or blank.
        /// </summary>
        private static string Safe(string value)
        {
            string name = string.Join("-", value.Split(Path.GetInvalidFileNameChars()));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException(
                "Enter a valid file/preset name.");
            return name;
        }
        /// <summary>
        /// Apply runs first so that unsaved name and width edits are validated and stored before
        /// the definition is written; the suggested file name comes from Safe.
        /// </summary>
        private void Save()
        {
            if (infills.SelectedIndex < 0) throw new ArgumentException(
                "Select an infill definition before saving.");
            Apply(); Directory.CreateDirectory(Path.Combine(Store.Root, "Infills"));
            var type = types[infills.SelectedIndex];
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "WELROZO Balustrade infill (*.jsdinfill)|*.jsdinfill";
                dialog.InitialDirectory = Path.Combine(Store.Root, "Infills");
                dialog.FileName = Safe(type.Name) + ".jsdinfill";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    Store.SaveInfill(doc.Database, type, dialog.FileName);
            }
        }
        /// <summary>
        /// The loaded definition is appended and selected, so it takes the next free letter.
        /// </summary>
        private void Load()
        {
            if (types.Count >= 26) throw new ArgumentException(
                "Only 26 infill definitions can be addressed by A to Z. Remove one or split the current sequence first.");
            Directory.CreateDirectory(Path.Combine(Store.Root, "Infills"));
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "WELROZO Balustrade infill (*.jsdinfill)|*.jsdinfill";
                dialog.InitialDirectory = Path.Combine(Store.Root, "Infills");
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    types.Add(Store.LoadInfill(doc.Database, dialog.FileName));
                    Refresh(); infills.SelectedIndex = types.Count - 1;
                }
            }
        }
        private double StartZ()
        {
            if (linkedDevelopment == null) return 0;
            using (var model = SelleTra.Workflow.ReadModel(
                doc.Database, SelleTra.Workflow.ReadSet(
                    doc.Database, linkedDevelopment)))
                return SelleTra.Workflow.StartZ(model);
        }
        private int[] Pattern()
        {
            var values = new List<int>();
            string text = pattern.Text.ToUpperInvariant();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c) || c == '-' || c == ',') continue;
                if (c < 'A' || c > 'Z') throw new ArgumentException(
                    "Repeat letters must be A to Z, using dash or blank for a gap.");
                int index = c - 'A';
                if (index >= types.Count) throw new ArgumentException(
                    "A repeat letter has no definition in order.");
                values.Add(index);
            }
            return values.ToArray();
        }
        /// <summary>
        /// Checks that nothing needed for a layout is missing before building, then returns the
        /// layout. Each failure throws a message that Generate shows in the status label.
        /// </summary>
        private Layout Evaluate()
        {
            if (development == null) throw new ArgumentException(
                "Set the sloping balustrade path before copying infill along it.");
            if (startRef.SelectedIndex == 1 && !hasStart) throw new ArgumentException(
                "Pick the start location or choose top of handrail.");
            if (endRef.SelectedIndex == 1 && !hasEnd) throw new ArgumentException(
                "Pick the end location or choose top of handrail.");
            if (types.Count == 0) throw new ArgumentException(
                "Capture or load at least one infill definition before generating.");
            // When a mapped copy is requested, the plan must exist and its length must be within
            // 0.05 of the development run; otherwise it refuses instead of scaling.
            if (mapped.Checked && plan == null) throw new ArgumentException(
                "This balustrade has no horizontal-projection path. Draw, set or select one on Layout path.");
            if (mapped.Checked && Math.Abs(plan.Length - development.Run) > .05)
                throw new ArgumentException(
                    "Plan/path lengths disagree by " + Math.Abs(plan.Length - development.Run)
                    .ToString("0.###") + " mm. Use such a scale factor; mapping is not silently guessed.");
            // The flag is written onto the shared development before the builder sees it, so the
            // build always reflects the check box.
            development.LevelExtensions = levelExtensions.Checked;
            var options = BalustradeOptions();
            using (var model = SelleTra.Workflow.ReadModel(doc.Database,
                SelleTra.Workflow.ReadSet(doc.Database, linkedDevelopment)))
            using (var builder = new SelleTra.DecorativeInfills(doc.Database,
                SelleTra.Workflow.ReadSet(doc.Database, linkedDevelopment),
                model, development, options))
                return builder.Build(types);
        }
        /// <summary>
        /// Erases and disposes every preview entity. Erase errors from the platform are swallowed,
        /// so an entity whose AddTransient failed is still disposed and the list is always emptied.
        /// </summary>
        private void Clear()
        {
            var manager = TransientManager.CurrentTransientManager;
            foreach (var entity in preview)
            {
                try { manager.EraseTransient(entity, new IntegerCollection()); }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }
                entity.Dispose();
            }
            preview.Clear();
        }
        /// <summary>
        /// Clearing first and nulling layout means any failure leaves neither stale graphics nor a
        /// stale sketch.
        /// </summary>
        private void Generate()
        {
            Clear(); layout = null;
            try
            {
                layout = Evaluate();
                if (live.Checked)
                {
                    // The layout is rebuilt against the same options and set, so the builder's
                    // Frame for each station matches the stations in layout.
                    var options = BalustradeOptions();
                    using (var model = SelleTra.Workflow.ReadModel(doc.Database,
                        SelleTra.Workflow.ReadSet(doc.Database, linkedDevelopment)))
                    using (var builder = new SelleTra.DecorativeInfills(doc.Database,
                        SelleTra.Workflow.ReadSet(doc.Database, linkedDevelopment),
                        model, development, options))
                    {
                    // Prototypes are loaded once per distinct type used: ten items that use only A
                    // and B load two entity lists and clone them ten times.
                    var prototypes = new Dictionary<int, List<Entity>>();
                    try
                    {
                        foreach (int type in layout.Items.Select(i => i.Type).Distinct())
                            prototypes[type] = Store.Entities(doc.Database, types[type]);
                        foreach (var item in layout.Items)
                        {
                            foreach (var original in prototypes[item.Type])
                            {
                                var copy = (Entity)original.Clone();
                                // Frame(station, false) places a copy on the development, drawn in
                                // colour index 4 (cyan); the mapped pass below uses Frame(station,
                                // true) and colour 3 (green).
                                copy.TransformBy(builder.Frame(item.Station, false));
                                copy.ColorIndex = 4; preview.Add(copy);
                                // Each clone is added to preview before it is registered, so Clear
                                // still disposes it if registration fails and the exception is
                                // raised.
                                if (!TransientManager.CurrentTransientManager.AddTransient(
                                    copy, TransientDrawingMode.DirectShortTerm, 128,
                                    new IntegerCollection()))
                                    throw new InvalidOperationException("An infill preview could not be drawn.");
                            }
                            if (mapped.Checked) foreach (var original in prototypes[item.Type])
                            {
                                var copy = (Entity)original.Clone();
                                copy.TransformBy(builder.Frame(item.Station, true));
                                copy.ColorIndex = 3; preview.Add(copy);
                                if (!TransientManager.CurrentTransientManager.AddTransient(
                                    copy, TransientDrawingMode.DirectShortTerm, 128,
                                    new IntegerCollection()))
                                    throw new InvalidOperationException("A 3D infill preview could not be drawn.");
                            }
                        }
                    }
                    finally
                    {
                        // Prototypes are owned only by this method and are disposed here; the
                        // clones in preview live on until the next Clear.
                        foreach (var source in prototypes.Values)
                            foreach (var entity in source) entity.Dispose();
                    }
                    }
                }
                // Reports the item count and the gap the layout actually used next to the
                // requested pitch; Apply is enabled only after a successful Evaluate.
                status.ForeColor = Color.FromArgb(25, 95, 65);
                status.Text = layout.Items.Count + " infills. Actual gap "
                    + layout.Gap.ToString("0.###") + " mm from " + gap.Value.ToString("0.###")
                    + " mm.";
                apply.Enabled = true;
            }
            catch (Exception error)
            {
                // Any error from validation, the build or drawing disables Apply and leaves no
                // preview.
                Clear(); layout = null; status.ForeColor = Color.Firebrick;
                status.Text = error.Message; apply.Enabled = false;
            }
            // The sketch is repainted and the editor screen refreshed whether or not the build
            // succeeded.
            sketch.Invalidate(); doc.Editor.UpdateScreen();
        }
        /// <summary>
        /// Draws the layout as a strip of rectangles. Stations map to pixels from the first item's
        /// left edge to the last item's right edge, across the panel width minus 22 px on each
        /// side.
        /// </summary>
        private void Paint(object sender, PaintEventArgs e)
        {
            if (layout == null || layout.Items.Count == 0) return;
            var graphics = e.Graphics; graphics.SmoothingMode = System.Drawing.Drawing2D
                .SmoothingMode.AntiAlias;
            var first = layout.Items[0]; var last = layout.Items.Last();
            double left = first.Station - first.Width / 2;
            double total = last.Station + last.Width / 2 - left;
            // Example: first item at station 100 with width 20 and last at 1100 with width 20 give
            // left 90 and total 1020; on the 836 px panel the scale is 792 / 1020, about 0.78 px
            // per unit.
            float scale = (sketch.Width - 44) / (float)total;
            using (var fill = new SolidBrush(Color.FromArgb(89, 205, 222)))
            using (var edge = new Pen(Color.FromArgb(221, 171, 84), 1))
            {
                for (int i = 0; i < layout.Items.Count; i++)
                {
                    var item = layout.Items[i];
                    float x = 22 + (float)((item.Station - item.Width / 2 - left) * scale);
                    // Very narrow items are drawn at least 1 px wide so they stay visible.
                    float w = Math.Max(1, (float)item.Width * scale);
                    graphics.FillRectangle(fill, x, 20, w, 58);
                    // Type letters are drawn only for up to 40 items, where there is room for
                    // them.
                    if (layout.Items.Count <= 40) graphics.DrawString(((char)('A' + item.Type)).ToString(),
                        Font, Brushes.White, x, 81);
                }
                // Plan break stations are drawn as vertical lines only when plan and development
                // agree within 0.05, the same rule Evaluate uses for mapping.
                if (plan != null && development != null
                    && Math.Abs(plan.Length - development.Run) <= .05)
                    foreach (var point in plan.Breaks())
                    {
                        float x = 22 + (float)((point.Item1 - left) * scale);
                        graphics.DrawLine(edge, x, 8, x, 94);
                    }
            }
        }
        /// <summary>
        /// Snapshots every layout setting into one element; the builder consumes it, presets and
        /// saved sets store it, and the attribute names must match those LoadOptions reads.
        /// </summary>
        private System.Xml.Linq.XElement BalustradeOptions()
        {
            return new System.Xml.Linq.XElement("BalustradeOptions",
                new System.Xml.Linq.XAttribute(
                    "Pattern", pattern.Text),
                Route.DoubleAttribute("Gap", (double)gap.Value),
                Route.DoubleAttribute("StartOffset", (double)startOffset.Value),
                Route.DoubleAttribute("EndOffset", (double)endOffset.Value),
                new System.Xml.Linq.XAttribute("StartReference", startRef.SelectedIndex),
                new System.Xml.Linq.XAttribute("EndReference", endRef.SelectedIndex),
                new System.Xml.Linq.XAttribute("StartDetail", startMode.SelectedIndex),
                new System.Xml.Linq.XAttribute("EndDetail", endMode.SelectedIndex),
                Route.DoubleAttribute("StartPicked", startPicked),
                Route.DoubleAttribute("EndPicked", endPicked),
                new System.Xml.Linq.XAttribute("HasStartPick", hasStart),
                new System.Xml.Linq.XAttribute("HasEndPick", hasEnd),
                new System.Xml.Linq.XAttribute("Mapped", mapped.Checked),
                new System.Xml.Linq.XAttribute("LevelExtensions", levelExtensions.Checked),
                Route.DoubleAttribute("PlanZ", (double)planZ.Value),
                new System.Xml.Linq.XAttribute("CaptureAxis", captureAxis.Checked),
                new System.Xml.Linq.XAttribute("FixToHandrail", fixToHandrail.Checked));
        }
        /// <summary>
        /// Restores controls from an options element with loading set, so the many change events do
        /// not queue rebuilds; the calling action's Schedule regenerates once afterwards.
        /// </summary>
        private void LoadOptions(System.Xml.Linq.XElement options, bool readPicks)
        {
            loading = true;
            try
            {
                // These two attributes are optional and default to false; every other attribute is
                // cast directly, and a missing one throws.
                captureAxis.Checked = SelleTra.Workflow.ReadBool(
                    options, "CaptureAxis", false);
                fixToHandrail.Checked = SelleTra.Workflow.ReadBool(
                    options, "FixToHandrail", false);
                pattern.Text = (string)options.Attribute("Pattern");
                gap.Value = (decimal)Route.ReadDouble(options, "Gap");
                startOffset.Value = (decimal)Route.ReadDouble(options, "StartOffset");
                endOffset.Value = (decimal)Route.ReadDouble(options, "EndOffset");
                startMode.SelectedIndex = (int)options.Attribute("StartDetail");
                endMode.SelectedIndex = (int)options.Attribute("EndDetail");
                startRef.SelectedIndex = (int)options.Attribute("StartReference");
                endRef.SelectedIndex = (int)options.Attribute("EndReference");
                // With readPicks false, the station values are read but the has-pick flags stay
                // false, so a picked reference must be picked again before Evaluate accepts it.
                hasStart = readPicks && (bool)options.Attribute("HasStartPick");
                hasEnd = readPicks && (bool)options.Attribute("HasEndPick");
                startPicked = Route.ReadDouble(options, "StartPicked");
                endPicked = Route.ReadDouble(options, "EndPicked");
                mapped.Checked = (bool)options.Attribute("Mapped");
                levelExtensions.Checked = (bool)options.Attribute("LevelExtensions");
                planZ.Value = (decimal)Route.ReadDouble(options, "PlanZ");
            }
            finally { loading = false; }
        }
        /// <summary>
        /// Creates the folder first so the listing cannot fail; only base names are listed, and
        /// LoadPreset appends ".jsdbal" again to rebuild the path.
        /// </summary>
        private void RefreshPresets()
        {
            Directory.CreateDirectory(Path.Combine(Store.Root, "Balustrades"));
            presets.Items.Clear();
            foreach (var file in Directory.GetFiles(Path.Combine(
                Store.Root, "Balustrades"), "*.jsdbal").OrderBy(f => f))
                presets.Items.Add(Path.GetFileNameWithoutExtension(file));
        }
        /// <summary>
        /// Writes each definition as A.jsdinfill, B.jsdinfill and so on into a
        /// "&lt;name&gt;.jsdbalpreset" folder, then writes "&lt;name&gt;.jsdbal" with the options
        /// and one Type entry for each file.
        /// </summary>
        private void SavePreset()
        {
            if (types.Count == 0) throw new ArgumentException(
                "Generate or load at least one infill before saving this whole set as a preset.");
            var root = new System.Xml.Linq.XElement("BalustradePreset",
                new System.Xml.Linq.XAttribute("Version", "1.0"),
                BalustradeOptions());
            string name = Safe(presetName.Text.Trim());
            string folder = Path.Combine(Store.Root, "Balustrades", name + ".jsdbalpreset");
            Directory.CreateDirectory(folder);
            for (int i = 0; i < types.Count; i++)
            {
                string file = Path.Combine(folder, ((char)('A' + i)) + ".jsdinfill");
                Store.SaveInfill(doc.Database, types[i], file);
                // File is stored relative to the Balustrades folder, for example
                // "Name.jsdbalpreset\A.jsdinfill", so the preset does not depend on where the root
                // sits.
                root.Add(new System.Xml.Linq.XElement("Type",
                    new System.Xml.Linq.XAttribute("File", Path.Combine(
                        name + ".jsdbalpreset", Path.GetFileName(file)))));
            }
            // XElement.Save overwrites an existing .jsdbal of the same name.
            root.Save(Path.Combine(Store.Root, "Balustrades", name + ".jsdbal"));
            RefreshPresets();
        }
        /// <summary>
        /// Every definition is loaded into a new list before anything is replaced, so a failure
        /// part-way leaves the current definitions untouched.
        /// </summary>
        private void LoadPreset()
        {
            if (presets.SelectedIndex < 0) throw new ArgumentException(
                "Select a preset to load.");
            string path = Path.Combine(Store.Root, "Balustrades",
                presets.SelectedItem + ".jsdbal");
            var root = System.Xml.Linq.XElement.Load(path); var loaded = new List<Infill>();
            foreach (var element in root.Elements("Type"))
            {
                // Each File is resolved against the preset's own folder; a path that leaves it,
                // such as "..\x.jsdinfill", fails the prefix test below and is rejected.
                string file = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path),
                    (string)element.Attribute("File")));
                if (!file.StartsWith(Path.GetDirectoryName(path) +
                    Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException(
                        "This preset references a definition outside its own folder.");
                loaded.Add(Store.LoadInfill(doc.Database, file));
            }
            // Options are restored without picks, because stations come from the development the
            // preset was saved against.
            types = loaded; Refresh(); LoadOptions(root.Element("BalustradeOptions"), false);
        }
        /// <summary>
        /// Rebuilds a saved set: definitions from Types/Type, then the linked development, then the
        /// options.
        /// </summary>
        private void LoadOptionsAndTypes(System.Xml.Linq.XElement model)
        {
            types = model.Element("Types").Elements("Type")
                .Select(t => new Infill { Name = (string)t.Attribute("Name"),
                    Block = (string)t.Attribute("Block"), Width = Route.ReadDouble(t, "Width"),
                    Measured = Route.ReadDouble(t, "Measured"),
                    FixingAxis = SelleTra.Workflow.ReadBool(t, "FixingAxis", false) }).ToList();
            Refresh();
            linkedDevelopment = (string)model.Attribute("LinkedDevelopmentSetId");
            if (linkedDevelopment == null) throw new ArgumentException(
                "This balustrade has no linked sloping path.");
            // AttachSet runs before LoadOptions because it checks mapped and zeroes Plan Z; the
            // saved values then override those defaults.
            AttachSet(SelleTra.Workflow.ReadSet(
                doc.Database, linkedDevelopment));
            LoadOptions(model.Element("BalustradeOptions"), true);
        }
        /// <summary>
        /// Attaches a development set, replacing the development and plan only after both have been
        /// built and checked. The kind check throws before the try block, so its message is not
        /// wrapped.
        /// </summary>
        public void AttachSet(System.Xml.Linq.XElement set)
        {
            if (set.Name != "Development"
                || (!SelleTra.ManualDevelopment.Is(set)
                && !((string)set.Attribute("Kind")).StartsWith("Balustrade")))
                throw new ArgumentException(
                    "Select a WELROZOLive development or completed alignment.");
            Development pitch = null;
            Route route = null;
            // stage names the step in progress so the wrapped error says where it failed, for
            // example "during the driving axis" when CloneForMapping throws.
            string stage = "the infill section analysis";
            try
            {
                using (var model = SelleTra.Workflow.ReadModel(
                    doc.Database, set))
                {
                    stage = "the stored surveyed profile";
                    pitch = SelleTra.Workflow.Pitch(model, set, true);
                    stage = "the driving axis";
                    route = model.Plan.CloneForMapping();
                    stage = "the infill axis-length check";
                    if (Math.Abs(route.Length - pitch.Run) > .05)
                        throw new ArgumentException(
                            "Infill axis is " + Math.Abs(route.Length - pitch.Run)
                                .ToString("0.###") + " mm different from its development. Use that scale factor or resurvey.");
                }
                // The new objects are moved into the fields and the locals set to null, so the
                // catch cannot dispose objects the form now owns; the old ones are disposed last.
                var oldDevelopment = development;
                var oldRoute = plan;
                development = pitch;
                plan = route;
                pitch = null;
                route = null;
                frame = Matrix3d.Identity;
                linkedDevelopment = (string)set.Attribute("Id");
                mapped.Checked = true;
                planZ.Value = 0;
                pathStatus.Text = "Balustrade path: " + development.Run
                    .ToString("0.###") + " mm.";
                planStatus.Text = "Axis length: " + plan.Length
                    .ToString("0.###") + " mm.";
                if (oldDevelopment != null) oldDevelopment.Dispose();
                if (oldRoute != null) oldRoute.Dispose();
            }
            catch (Exception error)
            {
                if (pitch != null) pitch.Dispose();
                if (route != null) route.Dispose();
                throw new InvalidOperationException(
                    "Could not use the selected sloping axis during " + stage + ": "
                    + error.Message, error);
            }
        }
        /// <summary>
        /// Evaluate is run only as a final check, and its result is discarded. The emitted element
        /// has the shape LoadOptionsAndTypes reads: Id, LinkedDevelopmentSetId, BalustradeOptions
        /// and Types/Type with each definition's fields.
        /// </summary>
        private void Create()
        {
            timer.Stop(); Clear(); Evaluate();
            if (linkedDevelopment == null) throw new ArgumentException(
                "Capture or attach a sloping path before applying balustrade infills.");
            var data = new System.Xml.Linq.XElement("BalustradeInfills",
                new System.Xml.Linq.XAttribute("Id", instance),
                new System.Xml.Linq.XAttribute("LinkedDevelopmentSetId", linkedDevelopment),
                BalustradeOptions(), new System.Xml.Linq.XElement("Types",
                types.Select(t => new System.Xml.Linq.XElement("Type",
                    new System.Xml.Linq.XAttribute("Name", t.Name),
                    new System.Xml.Linq.XAttribute("Block", t.Block),
                    Route.DoubleAttribute("Width", t.Width), Route.DoubleAttribute("Measured", t.Measured),
                    new System.Xml.Linq.XAttribute("FixingAxis", t.FixingAxis)))));
            // Emit receives both the new data and the previously saved element, and runs inside
            // LiveEngine.WithoutUpdates.
            SelleTra.LiveEngine.WithoutUpdates(delegate
            { SelleTra.LiveInfills.Emit(doc.Database, data, old); });
            doc.Editor.Regen();
            DialogResult = DialogResult.OK; Close();
        }
        /// <summary>
        /// Clears the preview, then hands the linked set to Workflow.Rails.
        /// </summary>
        private void TestHandrail()
        {
            if (linkedDevelopment == null) throw new ArgumentException(
                "A linked development is required.");
            Clear(); SelleTra.Workflow.Rails(SelleTra.Workflow.ReadSet(doc.Database, linkedDevelopment));
        }
        /// <summary>
        /// Stops and clears the preview before opening the section view; the dialog closes when
        /// SectionInfills.Show returns true.
        /// </summary>
        private void ShowSourceLink()
        {
            if (linkedDevelopment == null) throw new ArgumentException(
                "A linked development is required.");
            timer.Stop(); Clear();
            if (SelleTra.SectionInfills.Show(linkedDevelopment, null)) Close();
        }
    }
}
