/*
 * Two AutoCAD commands check the license and open the stair designer at type 0 or 5. Show loops
 * over stair types. Each pass runs one command, whose dialog is set up by ShowDialog. When the
 * user picks another type in the selector, the handler saves the current entries as a draft,
 * records the new type and cancels the form, and Show reopens at that type. Per-type drafts and
 * the last saved draft (shared) carry matching field values between types for one loop only.
 * AddPresets adds a tab for saving and loading named tread presets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using App.FieldReset;
using UiText;

namespace SelleTra
{
    /// <summary>
    /// Command entry points; each one does nothing unless the license check passes.
    /// </summary>
    public class StairDesignerCommands
    {
        [CommandMethod("JSDSTAIRPLAN")]
        public void Create() { if (Licensing.LicenseManager.CheckLicense()) StairDesigner.Show(0); }
        [CommandMethod("WELROZO90")]
        public void Winders() { if (Licensing.LicenseManager.CheckLicense()) StairDesigner.Show(5); }
    }

    public static class StairDesigner
    {
        /// <summary>
        /// Selector entries; an index into this array is the stair type used as type, selected and
        /// Preferred (0 to 5).
        /// </summary>
        static readonly string[] Types = { StringTable.GetString2932(), StringTable.GetString2933(), StringTable.GetString2934(), StringTable.GetString2935(), StringTable.GetString2936(), StringTable.GetString2937() };
        /// <summary>
        /// Type of the pass Show is running; StraightDraft and ShowDialog read it to pick the
        /// draft.
        /// </summary>
        public static int Preferred;
        /// <summary>
        /// Type chosen in the selector during the current pass, or -1 when the dialog closed any
        /// other way.
        /// </summary>
        static int next = -1;
        /// <summary>
        /// Re-entry guard: a Show call made while the loop runs returns at once.
        /// </summary>
        static bool active;
        /// <summary>
        /// Last saved settings object per type index, kept only until the Show loop ends.
        /// </summary>
        static readonly Dictionary<int, object> drafts = new Dictionary<int, object>();
        /// <summary>
        /// Most recently saved draft of any type; its matching fields seed a type visited for the
        /// first time.
        /// </summary>
        static object shared;

        public static void Show(int type)
        {
            if (active) return;
            active = true;
            try {
                do {
                    Preferred = type;
                    next = -1;
                    // Type 1 runs the landing command, 2 to 4 the straight stair, and 0, 5 or any
                    // other value the plan stair command.
                    if (type == 1) new LorbeVik.LandingCommands().RunCore();
                    else if (type == 2 || type == 3 || type == 4) StraightStair.Show(null);
                    else new TelsaNia.StairCommands().RunCore();
                    // next was set by the selector handler during the pass, and -1 ends the loop;
                    // e.g. picking index 3 in a type 0 dialog makes next 3 and reruns the loop as
                    // type 3.
                    type = next;
                } while (type >= 0);
            } finally {
                // Reset in finally so an exception inside a command still releases the guard and
                // discards the drafts.
                active = false;
                next = -1;
                drafts.Clear();
                shared = null;
            }
        }

        /// <summary>
        /// Returns the stored draft for Preferred, or else seed filled from shared. A new draft
        /// also takes step counts from a straight draft of a different Kind, or an estimated going
        /// and flight count from a plan or landing draft.
        /// </summary>
        public static StraightSettings StraightDraft(StraightSettings seed)
        {
            bool stored = drafts.ContainsKey(Preferred); var draft = (StraightSettings)Draft(Preferred, seed);
            var old = shared as StraightSettings;
            // Only on a first visit, so a draft the user already edited is not redistributed.
            if (!stored && old != null && old.Kind != draft.Kind) StairCalculator.DistributeSteps(old, draft);
            if (!stored && shared != null && !(shared is StraightSettings)) {
                double going = 0; int flights = 0; var plan = shared as TelsaNia.Settings;
                // Going is the before-straight going when there are straight steps before,
                // otherwise Check times the tread angle; flights is Count + 1.
                if (plan != null) { flights = plan.Count + 1; going = plan.StraightBefore > 0 ? plan.BeforeGoing : plan.Check * TelsaNia.StairCommands.TreadAngle(plan); }
                var landing = shared as LorbeVik.Settings;
                // Going spreads the walk-line arc over the steps, e.g. Check 650, Sweep 90, Count
                // 4 gives 650*π/2/4 ≈ 255.3 and flights 5.
                if (landing != null) { flights = landing.Count + 1; going = landing.Check * landing.Sweep * Math.PI / 180 / Math.Max(1, landing.Count); }
                // Clamped to 1..2000 and applied to both flights.
                if (going > 0) draft.Going1 = draft.Going2 = Math.Max(1, Math.Min(2000, going));
                if (flights > 0) {
                    // Kind 0 takes one flight of flights-1 steps; otherwise flights-2 is split,
                    // e.g. flights 9 gives Count1 3 and Count2 4.
                    if (draft.Kind == 0) draft.Count1 = Math.Max(1, flights - 1);
                    else { draft.Count1 = Math.Max(1, (flights - 2) / 2); draft.Count2 = Math.Max(1, flights - 2 - draft.Count1); }
                }
            }
            return draft;
        }

        /// <summary>
        /// A stored draft wins and seed is ignored. Otherwise seed is changed in place: each public
        /// field that passes Propagated and exists on shared with the same name and exact type is
        /// copied, so mismatched fields keep the seed value.
        /// </summary>
        static object Draft(int type, object seed)
        {
            if (drafts.TryGetValue(type, out var value)) return value;
            if (shared != null) foreach (FieldInfo field in seed.GetType().GetFields()) {
                if (!Propagated(field.Name)) continue;
                FieldInfo common = shared.GetType().GetField(field.Name);
                if (common != null && common.FieldType == field.FieldType) field.SetValue(seed, common.GetValue(shared));
            }
            return seed;
        }

        /// <summary>
        /// Name filter for fields carried between types: four prefixes plus an explicit list of
        /// names.
        /// </summary>
        static bool Propagated(string name) => name.StartsWith(StringTable.GetString1408()) || name.StartsWith(StringTable.GetString2913()) || name.StartsWith(StringTable.GetString2914()) || name.StartsWith(StringTable.GetString2915())
            || new[] { StringTable.GetString202(), StringTable.GetString1441(), StringTable.GetString2916(), StringTable.GetString2917(), StringTable.GetString2918(), StringTable.GetString177(), StringTable.GetString205(), StringTable.GetString134(), StringTable.GetString135(), StringTable.GetString136(), StringTable.GetString137(), StringTable.GetString2919(), StringTable.GetString128(), StringTable.GetString129(), StringTable.GetString130(), StringTable.GetString131(), StringTable.GetString126(), StringTable.GetString127(), StringTable.GetString140(), StringTable.GetString139(), StringTable.GetString141(), StringTable.GetString142(), StringTable.GetString143(), StringTable.GetString144(), StringTable.GetString116(), StringTable.GetString122(), StringTable.GetString132(), StringTable.GetString133() }.Contains(name);

        /// <summary>
        /// Prepares a stair form for its type and shows it modally. When not editing, it loads the
        /// type's draft first and saves the entries as that draft on OK.
        /// </summary>
        public static DialogResult ShowDialog(Form form, int type, bool editing)
        {
            int selected = type;
            // Inside a Show loop, a new dialog follows the loop's type rather than the argument.
            if (active && !editing) selected = Preferred;
            // An edited plan stair with square winders is shown as type 5.
            if (editing && form is TelsaNia.StairForm edited && edited.Value.SquareWinders) selected = 5;
            var plan = form as TelsaNia.StairForm;
            var landing = form as LorbeVik.StairForm;
            var common = form as SettingsForm;
            if (!editing && plan != null) {
                var defaults = new TelsaNia.Settings { SFront = -25, SBack = -25 };
                // Type 5 presets a 90 degree square-winder layout with 13 winders and 5 straight
                // steps on each side.
                if (selected == 5) {
                    defaults.SquareWinders = true; defaults.Sweep = 90; defaults.Count = 13; defaults.StraightBefore = 5; defaults.StraightAfter = 5;
                    defaults.Radius = 150; defaults.Inner = 150; defaults.Outer = 1150; defaults.Check = 650;
                }
                // Draft returns a stored draft when one exists, so these defaults apply only on a
                // first visit.
                plan.LoadSettings((TelsaNia.Settings)Draft(selected, defaults));
            }
            if (!editing && landing != null) landing.LoadSettings((LorbeVik.Settings)Draft(selected, new LorbeVik.Settings()));
            form.Text = StringTable.GetString2920();
            var title = form.Controls.OfType<Label>().FirstOrDefault();
            if (title != null) { title.Text = StringTable.GetString2921(); title.Font = new Font(form.Font, FontStyle.Bold); title.AutoSize = false; title.SetBounds(22, 18, 200, 30); }
            // Disabled while editing, so an existing stair cannot change type.
            var selector = new ComboBox { Left = 235, Top = 17, Width = 470, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = !editing };
            if (plan != null && plan.IsSurvey) { selector.Items.Add(StringTable.GetString2922()); selector.SelectedIndex = 0; }
            else { selector.Items.AddRange(Types); selector.SelectedIndex = selected; }
            form.Controls.Add(selector); selector.BringToFront();
            if (common != null) {
                common.Choices[StringTable.GetString2384()].Visible = false;
                // Type 2 drops one tab and, on another, keeps only pictures, one numeric and the
                // labels above top 40.
                if (selected == 2) {
                    RemoveTab(common.Tabs, StringTable.GetString2072());
                    var tab = common.Tabs.TabPages.Cast<TabPage>().First(page => page.Text == StringTable.GetString3029());
                    foreach (Control child in tab.Controls) child.Visible = child is PictureBox || child is NumericUpDown && child == common.Numbers[StringTable.GetString177()] || child is Label && child.Top < 40;
                    tab.Text = StringTable.GetString2923();
                } else if (selected == 4)
                    foreach (string name in new[] { StringTable.GetString2924(), StringTable.GetString2925(), StringTable.GetString2926(), StringTable.GetString2927() })
                    {
                        var n = common.Numbers[name]; n.Visible = false;
                        // Also hides the label whose top lies 3 to 5 pixels below the numeric's
                        // top, i.e. its caption on the same row.
                        foreach (Label l in n.Parent.Controls.OfType<Label>().Where(label => Math.Abs(label.Top - n.Top - 4) < 2)) l.Visible = false;
                    }
            }
            if (selected == 5 && plan != null) {
                plan.Value.SquareWinders = true; var tabs = form.Controls.OfType<TabControl>().First();
                tabs.TabPages[0].Text = StringTable.GetString2928();
                // Controls are matched by position: numerics with tops 144 to 146 and labels with
                // tops 149 to 151 on the first tab are hidden.
                foreach (NumericUpDown n in tabs.TabPages[0].Controls.OfType<NumericUpDown>()) if (Math.Abs(n.Top - 145) < 2) n.Visible = false;
                foreach (Label l in tabs.TabPages[0].Controls.OfType<Label>()) if (Math.Abs(l.Top - 150) < 2) l.Visible = false;
            }
            // Attached after SelectedIndex is set, so the initial selection does not fire it.
            // Switching saves the entries under the old type, sets next and closes with Cancel;
            // the caller sees a cancelled dialog and Show reopens at the new type.
            selector.SelectedIndexChanged += (sender, e) => {
                SaveDraft(form, selected); next = selector.SelectedIndex; form.DialogResult = DialogResult.Cancel; form.Close();
            };
            if (common != null) foreach (var named in common.Numbers) named.Value.Name = named.Key;
            if (plan != null) plan.AttachInlinePreviews();
            if (landing != null) landing.AttachInlinePreviews();
            if (common != null) StraightStair.ShowFormPreview(common);
            FormTabPictures.ApplyIncrements(form);
            StairDialogLayout.TrackForm(form);
            StairDialogLayout.Apply(form);
            DialogResult result = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
            // Cancel saves nothing here; a type switch has already saved in the handler.
            if (result == DialogResult.OK && !editing) SaveDraft(form, selected);
            return result;
        }

        /// <summary>
        /// Removes the first tab with exactly this title; nothing happens when none matches.
        /// </summary>
        static void RemoveTab(TabControl tabs, string title)
        {
            var page = tabs.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Text == title);
            if (page != null) tabs.TabPages.Remove(page);
        }

        /// <summary>
        /// Depth-first walk that yields each control before its nested children.
        /// </summary>
        static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls) { yield return child; foreach (Control nested in All(child)) yield return nested; }
        }

        /// <summary>
        /// Straight-stair forms go through their XML values. Other forms get a private
        /// parameterless method invoked by name when present, then a field read by name. The result
        /// becomes both the type's draft and shared.
        /// </summary>
        static void SaveDraft(Form form, int type)
        {
            if (form is SettingsForm common) { SaveStraightDraft(common, type); return; }
            MethodInfo mirror = form.GetType().GetMethod(StringTable.GetString2930(),
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (mirror != null) mirror.Invoke(form, null);
            drafts[type] = form.GetType().GetField(StringTable.GetString2931()).GetValue(form);
            shared = drafts[type];
        }

        static void SaveStraightDraft(SettingsForm form, int type)
        {
            // Form values are wrapped in an XML element and parsed into StraightSettings.
            object value = StraightStair.ReadSettings(new XElement(StringTable.GetString63(), form.Values(StringTable.GetString68())));
            CleatPanel cleats = All(form).OfType<CleatPanel>().FirstOrDefault();
            // A cleat panel found anywhere in the form adds its values to the same settings
            // object.
            if (cleats != null) cleats.Read((StraightSettings)value);
            StraightSettings s = (StraightSettings)value;
            if (form.Checks.ContainsKey(StringTable.GetString2929())) s.StructureType = form.Checks[StringTable.GetString2929()].Checked ? 1 : 0;
            drafts[type] = value; shared = value;
        }

        /// <summary>
        /// Adds a presets tab with a name list and buttons to load, save new and overwrite. Each
        /// action catches its errors and shows them in a message box instead of propagating them.
        /// </summary>
        public static void AddPresets(SettingsForm form, Action before, CleatPanel cleats)
        {
            TabPage tab = form.Tab(StringTable.GetString308());
            tab.Controls.Add(new Label { Text = StringTable.GetString309(), Left = 18, Top = 20, Width = 500, Height = 32, Font = new Font(form.Font, FontStyle.Bold) });
            var list = new ComboBox { Left = 18, Top = 65, Width = 610, DropDownStyle = ComboBoxStyle.DropDownList };
            tab.Controls.Add(list); Action refresh = () => { list.Items.Clear(); foreach (var n in TelsaNia.TreadPresetStore.Names()) list.Items.Add(n); };
            // alter true overwrites the selected name, and false prompts for a new one; a blank or
            // cancelled name saves nothing.
            Action<bool> save = alter => {
                try {
                    string name = alter ? Convert.ToString(list.SelectedItem) : Input();
                    if (string.IsNullOrWhiteSpace(name)) return;
                    var settings = new TelsaNia.Settings();
                    // Fields of TelsaNia.Settings take values from the numeric or checkbox of the
                    // same name, with numerics converted to the field type.
                    foreach (var f in typeof(TelsaNia.Settings).GetFields()) if (form.Numbers.ContainsKey(f.Name)) f.SetValue(settings, Convert.ChangeType(form.Numbers[f.Name].Value, f.FieldType)); else if (form.Checks.ContainsKey(f.Name)) f.SetValue(settings, form.Checks[f.Name].Checked);
                    if (form.Checks.ContainsKey(StringTable.GetString2929())) settings.StructureType = form.Checks[StringTable.GetString2929()].Checked ? 1 : 0;
                    cleats.Read(settings); TelsaNia.TreadPresetStore.Save(name, settings, alter); refresh(); list.SelectedItem = name;
                } catch (System.Exception ex) { MessageBox.Show(ex.Message, StringTable.GetString308()); }
            };
            refresh();
            var load = new Button { Text = StringTable.GetString310(), Left = 18, Top = 115, Width = 100, Height = 34 };
            load.Click += (_, __) => {
                try {
                    // Each stored attribute sets the numeric (parsed with invariant culture) or
                    // the checkbox of the same name; attributes that match neither are skipped.
                    var s = TelsaNia.TreadPresetStore.Load(Convert.ToString(list.SelectedItem)); foreach (var attr in s.Attributes()) { if (form.Numbers.ContainsKey(attr.Name.LocalName)) form.Numbers[attr.Name.LocalName].Value = decimal.Parse(attr.Value, CultureInfo.InvariantCulture); else if (form.Checks.ContainsKey(attr.Name.LocalName)) form.Checks[attr.Name.LocalName].Checked = bool.Parse(attr.Value); }
                    var loaded = new StraightSettings();
                    // The same attributes fill a StraightSettings object for the structure
                    // checkbox and the cleat panel.
                    foreach (FieldInfo f in typeof(StraightSettings).GetFields()) { XAttribute attr = s.Attribute(f.Name); if (attr != null) f.SetValue(loaded, Convert.ChangeType(attr.Value, f.FieldType, CultureInfo.InvariantCulture)); }
                    // Changed only when the preset stores that attribute; otherwise the checkbox
                    // keeps its state.
                    if (form.Checks.ContainsKey(StringTable.GetString2929()) && s.Attribute(StringTable.GetString134()) != null) form.Checks[StringTable.GetString2929()].Checked = loaded.StructureType == 1;
                    cleats.Load(loaded);
                } catch (System.Exception ex) { MessageBox.Show(ex.Message, StringTable.GetString308()); }
            };
            tab.Controls.Add(load);
            var saveNew = new Button { Text = StringTable.GetString311(), Left = 130, Top = 115, Width = 110, Height = 34 };
            saveNew.Click += (_, __) => save(false);
            tab.Controls.Add(saveNew);
            var overwrite = new Button { Text = StringTable.GetString312(), Left = 252, Top = 115, Width = 110, Height = 34 };
            overwrite.Click += (_, __) => save(true);
            tab.Controls.Add(overwrite);
        }

        /// <summary>
        /// Prompts for a preset name; returns the trimmed text on OK, or null when the prompt is
        /// closed any other way.
        /// </summary>
        static string Input()
        {
            using (var form = new Form { Text = StringTable.GetCachedString600(), ClientSize = new Size(390, 130), StartPosition = FormStartPosition.CenterParent }) {
                var box = new TextBox { Left = 18, Top = 20, Width = 350 };
                form.Controls.Add(box);
                Button ok = new Button { Text = StringTable.GetString335(), Left = 268, Top = 75, Width = 100, DialogResult = DialogResult.OK };
                form.Controls.Add(ok); form.AcceptButton = ok;
                return Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) == DialogResult.OK ? box.Text.Trim() : null;
            }
        }
    }
}
