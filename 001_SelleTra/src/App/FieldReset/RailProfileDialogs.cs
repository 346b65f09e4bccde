/*
 * Edits one kind's library of rail profile XML elements in a modal dialog: one tab lists profiles
 * filtered by material and search text with a preview, another builds profiles from stock shapes,
 * and a third holds core and detail options. The closures share the profiles list, the visible
 * rows, the current element and a loading flag. Handlers call saveCurrent to write control values
 * back into current before the selection moves, and load pushes current into the controls with
 * loading set so those writes are suppressed. On OK every profile is verified and the library is
 * saved.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelleTra;
using Licensing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using UiText;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace App.FieldReset {
  /// <summary>Handrail profile manager dialog.</summary>
  static class RailProfileDialogs {
    /// <summary>
    /// The items array must hold at least one entry, because selecting index 0 on an empty ComboBox
    /// throws.
    /// </summary>
    static ComboBox Select(Control host, int left, int top, int width, string[] items) {
      var box = new ComboBox { Left = left, Top = top, Width = width, DropDownStyle = ComboBoxStyle.DropDownList };
      box.Items.AddRange(items); box.SelectedIndex = 0; host.Controls.Add(box); return box;
    }

    /// <summary>
    /// The click handler catches every exception and shows its message in a box owned by the form,
    /// so actions below throw ArgumentException to report invalid input.
    /// </summary>
    static Button Stock(Control tab, int left, int top, int width, string text, Action action) {
      var button = new Button { Left = left, Top = top, Width = width, Height = 34, Text = text };
      tab.Controls.Add(button);
      button.Click += delegate { try { action(); } catch (Exception ex) { MessageBox.Show(tab.FindForm(), ex.Message, StringTable.qS()); } };
      return button;
    }

    internal static void ShowProfileDialog(string kind = "handrail") {
      // visible matches the list rows index for index, current is the profile being edited and is
      // the same object held in profiles, and loading blocks write-back while controls are filled
      // programmatically.
      var doc = Application.DocumentManager.MdiActiveDocument; var profiles = RailProfiles.Library(kind); var materials = RailProfiles.Kinds(kind); var visible = new List<XElement>(); XElement current = null; var loading = false;
      using (var f = new SettingsForm(kind == StringTable.GetString896() ? StringTable.ZK() : StringTable.Zj(), true)) {
        // The filter's first entry is a catch-all label followed by the material names, and
        // refresh passes the selected entry to MatchesFilter.
        var edit = f.Tab(StringTable.Zk()); var filter = Select(edit, 18, 18, 190, new[] { StringTable.GetString745() }.Concat(materials).ToArray());
        var search = new TextBox { Left = 218, Top = 18, Width = 410 }; edit.Controls.Add(search);
        var list = new ListBox { Left = 18, Top = 65, Width = 290, Height = 250 }; var picture = new PictureBox { Left = 320, Top = 65, Width = 310, Height = 250 };
        edit.Controls.AddRange(new Control[] { list, picture });
        var stock = f.Tab(StringTable.ZL()); var shape = Select(stock, 18, 18, 612, new[] { StringTable.Zl(), StringTable.ZM(), StringTable.Zm(), StringTable.ZN() });
        f.AddNumber(stock, StringTable.Zn(), StringTable.ZO(), 50, .1, 1000, 75); f.AddNumber(stock, StringTable.Zo(), StringTable.ZP(), 50, .1, 1000, 125); f.AddNumber(stock, StringTable.Zp(), StringTable.ZQ(), 0, 0, 500, 175); f.AddNumber(stock, StringTable.Zq(), StringTable.ZR(), 0, 0, 500, 225);
        var material = Select(stock, 18, 280, 420, materials.ToArray());
        var detail = f.Tab(StringTable.Zr()); f.AddNumber(detail, StringTable.KN(), StringTable.ZS(), 0, 0, 500, 18); f.AddNumber(detail, StringTable.KO(), StringTable.Zs(), 0, 0, 500, 68); f.AddNumber(detail, StringTable.GetString900(), StringTable.ZT(), 0, 0, 500, 118); f.AddCheck(detail, StringTable.GetString898(), StringTable.Zt(), false, 165); f.AddNumber(detail, StringTable.QY(), StringTable.ZU(), 0, 0, 500, 215); f.AddNumber(detail, StringTable.Qy(), StringTable.Zu(), 0, 0, 500, 265); f.AddCheck(detail, StringTable.Qx(), StringTable.ZV(), false, 315); f.Help(detail, StringTable.Zv(), 365);
        // Each enable flag is stored true only when its box is checked and both of its numbers are
        // positive. For example, a checked box whose second value is 0 saves false, while both
        // numbers are still stored.
        Func<XElement> coreDefaults = delegate { return new XElement(StringTable.zN(), new XAttribute(StringTable.GetString898(), f.Checks[StringTable.GetString898()].Checked && f.Numbers[StringTable.KN()].Value > 0 && f.Numbers[StringTable.KO()].Value > 0), new XAttribute(StringTable.KN(), f.Numbers[StringTable.KN()].Value), new XAttribute(StringTable.KO(), f.Numbers[StringTable.KO()].Value), new XAttribute(StringTable.GetString900(), f.Numbers[StringTable.GetString900()].Value), new XAttribute(StringTable.Qx(), f.Checks[StringTable.Qx()].Checked && f.Numbers[StringTable.QY()].Value > 0 && f.Numbers[StringTable.Qy()].Value > 0), new XAttribute(StringTable.QY(), f.Numbers[StringTable.QY()].Value), new XAttribute(StringTable.Qy(), f.Numbers[StringTable.Qy()].Value)); };
        // This returns early during load, because writing half-loaded control values back would
        // corrupt the profile. The core child is replaced rather than merged, and the derived QX
        // attribute is true only when the second feature is on and the first is off.
        Action saveCurrent = delegate { if (current == null || loading) return; current.SetAttributeValue(StringTable.yB(), material.SelectedItem as string ?? StringTable.zg()); if (current.Element(StringTable.zN()) != null) current.Element(StringTable.zN()).Remove(); current.Add(coreDefaults()); current.SetAttributeValue(StringTable.QX(), Workflow.ReadBool(current.Element(StringTable.zN()), StringTable.Qx(), false) && !Workflow.ReadBool(current.Element(StringTable.zN()), StringTable.GetString898(), false)); };
        // Shape index 3 (picked curves) disables all three dimensions, index 1 enables only the
        // first, and index 2 disables the third.
        Action state = delegate { var round = shape.SelectedIndex == 3; f.Numbers[StringTable.Zn()].Enabled = !round; f.Numbers[StringTable.Zo()].Enabled = !round && shape.SelectedIndex != 1; f.Numbers[StringTable.Zp()].Enabled = !round && shape.SelectedIndex != 1 && shape.SelectedIndex != 2; };
        Action load = delegate { loading = true; try {
          // An unrecognised shape attribute falls through to index 3. The two size fields are read
          // under lower-cased attribute names, default to 50 and are clamped to 0.1..1000, because
          // setting a NumericUpDown value outside its range throws.
          if (current != null) { shape.SelectedIndex = (string)current.Attribute(StringTable.yc()) == StringTable.yD() ? 0 : (string)current.Attribute(StringTable.yc()) == StringTable.QW() ? 1 : (string)current.Attribute(StringTable.yc()) == StringTable.zk() ? 2 : 3; foreach (var field in new[] { StringTable.GetString177(), StringTable.aQf() }) f.Numbers[StringTable.aQG() + field].Value = Math.Min(1000, Math.Max(.1M, (decimal)Workflow.ReadDouble(current, field.ToLowerInvariant(), 50))); f.Numbers[StringTable.Zp()].Value = (decimal)Workflow.ReadDouble(current, StringTable.aQg(), 0); f.Numbers[StringTable.Zq()].Value = (decimal)Workflow.ReadDouble(current, StringTable.QV(), 0);
            // The kind is matched case-insensitively, and when no match is found the result of -1
            // becomes 0, which selects the first material.
            var found = materials.FindIndex(m2 => m2.Equals(DimensionLabels.NormalizeKind(current), StringComparison.OrdinalIgnoreCase)); material.SelectedIndex = Math.Max(0, found);
            // A value whose feature flag is off is shown as 0, so a stored 30 with the flag false
            // appears as 0. Each value is clamped to 0..Maximum.
            var core = current.Element(StringTable.zN()); foreach (var field in new[] { StringTable.KN(), StringTable.KO(), StringTable.GetString900(), StringTable.QY(), StringTable.Qy() }) { var value = Workflow.ReadDouble(core, field, 0); if (((field == StringTable.KN() || field == StringTable.KO()) && !Workflow.ReadBool(core, StringTable.GetString898(), false)) || ((field == StringTable.QY() || field == StringTable.Qy()) && !Workflow.ReadBool(core, StringTable.Qx(), false))) value = 0; f.Numbers[field].Value = Math.Min(f.Numbers[field].Maximum, Math.Max(0, (decimal)value)); }
            f.Checks[StringTable.GetString898()].Checked = Workflow.ReadBool(core, StringTable.GetString898(), false); f.Checks[StringTable.Qx()].Checked = Workflow.ReadBool(core, StringTable.Qx(), false); }
          // The finally block clears loading even if filling the controls throws, so later edits
          // are not silently ignored.
          state(); picture.Invalidate(); } finally { loading = false; } };
        // This returns null when the curve pick is cancelled. Index 2 captures an ellipse from the
        // two sizes, while indices 0 and 1 capture a section with radius r. A square of width 40
        // becomes 40 by 40 and records radius 0. A positive offset value then offsets the outline
        // before the core, QX and label attributes are added.
        Func<XElement> build = delegate { var materialName = material.SelectedItem as string ?? StringTable.zg(); XElement section; if (shape.SelectedIndex == 3) { using (doc.Editor.StartUserInteraction(f.Handle)) section = ProfileXmlEditor.PickProfileCurves(StringTable.GetCachedString545(), materialName); if (section == null) return null; } else if (shape.SelectedIndex == 2) { using (var c = SplineConverter.CreateEllipse((double)f.Numbers[StringTable.Zn()].Value, (double)f.Numbers[StringTable.Zo()].Value)) section = RailProfiles.Capture(c, StringTable.GetCachedString545()); section.SetAttributeValue(StringTable.yB(), materialName); section.SetAttributeValue(StringTable.zz(), true); section.SetAttributeValue(StringTable.yc(), StringTable.zk()); } else { var w = (double)f.Numbers[StringTable.Zn()].Value; var h = shape.SelectedIndex == 1 ? w : (double)f.Numbers[StringTable.Zo()].Value; var r = (double)f.Numbers[StringTable.Zp()].Value; using (Entity entity = Workflow.Section(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, w, h, shape.SelectedIndex == 1, r)) section = RailProfiles.Capture((Curve)entity, StringTable.GetCachedString545()); section.SetAttributeValue(StringTable.yB(), materialName); section.SetAttributeValue(StringTable.zz(), true); section.SetAttributeValue(StringTable.yc(), shape.SelectedIndex == 1 ? StringTable.QW() : StringTable.yD()); section.SetAttributeValue(StringTable.aQg(), shape.SelectedIndex == 1 ? 0 : r); } var round = (double)f.Numbers[StringTable.Zq()].Value; if (round > 0) section = ProfileXmlEditor.OffsetProfile(section, round); section.Add(coreDefaults()); section.SetAttributeValue(StringTable.QX(), Workflow.ReadBool(section.Element(StringTable.zN()), StringTable.Qx(), false) && !Workflow.ReadBool(section.Element(StringTable.zN()), StringTable.GetString898(), false)); section.SetAttributeValue(StringTable.GetCachedString533(), DimensionLabels.BuildLabel(section)); return section; };
        // The current profile is kept selected when it is still visible, otherwise the first
        // visible row is chosen, or null if none remain. load runs after the finally block because
        // it manages loading itself.
        Action refresh = delegate { saveCurrent(); loading = true; try { list.Items.Clear(); visible = profiles.Where(p => DimensionLabels.MatchesFilter(p, filter.SelectedItem as string ?? StringTable.GetString745(), search.Text)).ToList(); foreach (var p in visible) list.Items.Add(DimensionLabels.BuildLabel(p)); var index = visible.IndexOf(current); if (index < 0 && visible.Count > 0) index = 0; list.SelectedIndex = index; current = index < 0 ? null : visible[index]; } finally { loading = false; } load(); };
        // The previous profile is saved before current switches, so its edits are not lost.
        list.SelectedIndexChanged += delegate { if (loading) return; saveCurrent(); current = list.SelectedIndex < 0 ? null : visible[list.SelectedIndex]; load(); };
        filter.SelectedIndexChanged += delegate { refresh(); }; search.TextChanged += delegate { refresh(); }; shape.SelectedIndexChanged += delegate { state(); };
        // When nothing is selected, a placeholder message is drawn instead of the preview.
        picture.Paint += delegate (object sender, PaintEventArgs ev) { if (current != null) RailProfiles.Preview(ev.Graphics, picture.Width, picture.Height, current); else { ev.Graphics.Clear(Color.FromArgb(244, 247, 250)); ev.Graphics.DrawString(StringTable.aQH(), f.Font, Brushes.DimGray, new RectangleF(10, 20, picture.Width - 20, picture.Height - 40)); } };
        EventHandler changed = delegate { if (!loading) { saveCurrent(); picture.Invalidate(); } };
        // Editing one of these numbers re-derives its group's checkbox from whether both values
        // are positive, with the group chosen by field-name prefix, and then saves and repaints.
        foreach (var field in new[] { StringTable.KN(), StringTable.KO(), StringTable.QY(), StringTable.Qy() }) f.Numbers[field].ValueChanged += delegate { if (loading) return; if (field.StartsWith(StringTable.GetString898())) f.Checks[StringTable.GetString898()].Checked = f.Numbers[StringTable.KN()].Value > 0 && f.Numbers[StringTable.KO()].Value > 0; else f.Checks[StringTable.Qx()].Checked = f.Numbers[StringTable.QY()].Value > 0 && f.Numbers[StringTable.Qy()].Value > 0; saveCurrent(); picture.Invalidate(); };
        foreach (CheckBox box in f.Checks.Values) box.CheckedChanged += changed;
        // A material change also rewrites the selected list row, because the label includes the
        // kind.
        material.SelectedIndexChanged += delegate { if (loading || current == null) return; saveCurrent(); if (list.SelectedIndex >= 0) list.Items[list.SelectedIndex] = DimensionLabels.BuildLabel(current); picture.Invalidate(); };
        // An empty name or the catch-all filter name is rejected. A case-insensitive match reuses
        // the existing entry, and a new name is appended to materials, the material box and the
        // filter together, so their indices stay aligned.
        Stock(stock, 455, 278, 175, StringTable.ZW(), delegate { using (var d = new SettingsForm(StringTable.aQh(), false)) { var field = d.Tab(StringTable.zh()); field.Controls.Add(new Label { Left = 18, Top = 20, Width = 600, Text = StringTable.aQI() }); var value = new TextBox { Left = 18, Top = 60, Width = 610 }; field.Controls.Add(value); ((Button)d.AcceptButton).Text = StringTable.aQi(); if (Application.ShowModalDialog(d) != DialogResult.OK) return; var name = value.Text.Trim(); if (name.Length == 0 || name.Equals(StringTable.GetString745(), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(StringTable.aQJ()); var existing = materials.FindIndex(m => m.Equals(name, StringComparison.OrdinalIgnoreCase)); if (existing < 0) { materials.Add(name); material.Items.Add(name); filter.Items.Add(name); existing = materials.Count - 1; } material.SelectedIndex = existing; } });
        // The new profile gets a fresh GUID id. Resetting the filter and search clears both, and
        // each change may itself trigger refresh, so the new profile is visible and refresh then
        // selects it as current.
        Stock(stock, 18, 335, 290, StringTable.Zw(), delegate { saveCurrent(); var section = build(); if (section == null) return; section.SetAttributeValue(StringTable.GetString33(), Guid.NewGuid().ToString(StringTable.GetString64())); profiles.Add(section); current = section; filter.SelectedIndex = 0; search.Text = StringTable.GetString8(); refresh(); });
        // The replacement keeps the old profile's id, falling back to a new GUID, and takes its
        // slot in profiles.
        Stock(stock, 328, 335, 300, StringTable.ZX(), delegate { if (current == null) throw new ArgumentException(StringTable.aQj()); saveCurrent(); var replacement = build(); if (replacement == null) return; replacement.SetAttributeValue(StringTable.GetString33(), (string)current.Attribute(StringTable.GetString33()) ?? Guid.NewGuid().ToString(StringTable.GetString64())); profiles[profiles.IndexOf(current)] = replacement; current = replacement; refresh(); });
        // Here the label is built before the core element is added, unlike in build.
        Stock(edit, 18, 335, 290, StringTable.Zx(), delegate { saveCurrent(); XElement section; using (doc.Editor.StartUserInteraction(f.Handle)) section = ProfileXmlEditor.PickProfileCurves(StringTable.GetCachedString545(), material.SelectedItem as string ?? StringTable.zg()); if (section == null) return; section.SetAttributeValue(StringTable.GetString33(), Guid.NewGuid().ToString(StringTable.GetString64())); section.SetAttributeValue(StringTable.GetCachedString533(), DimensionLabels.BuildLabel(section)); section.Add(coreDefaults()); profiles.Add(section); current = section; filter.SelectedIndex = 0; search.Text = StringTable.GetString8(); refresh(); });
        // After removal current is null, so refresh selects the first visible profile.
        Stock(edit, 328, 335, 300, StringTable.ZY(), delegate { if (current != null) { profiles.Remove(current); current = null; refresh(); } });
        // Requires a selection. It shows the stock tab with the filter reset to all materials.
        Stock(edit, 18, 385, 290, StringTable.Zy(), delegate { if (current == null) throw new ArgumentException(StringTable.aQK()); filter.SelectedIndex = 0; f.Tabs.SelectedTab = stock; });
        // The initial refresh fills the list and loads the first profile before the dialog opens.
        f.Help(edit, StringTable.ZZ(), 445); f.Help(stock, StringTable.Zz(), 395); StairDialogLayout.TrackForm(f); refresh(); ((Button)f.AcceptButton).Text = StringTable.zA();
        // The library is written only here, so cancelling discards every change made in the
        // dialog. Pending edits are saved first, then each profile is checked for disjoint regions
        // before being saved.
        if (Application.ShowModalDialog(f) == DialogResult.OK) { saveCurrent(); foreach (var p in profiles) ProfileXmlEditor.VerifyDisjointRegions(p); RailProfiles.SaveProfiles(profiles, materials, kind); }
      }
    }
  }
}
