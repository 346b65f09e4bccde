/*
 * Shows a modal dialog for the two dimensions and the orientation of a rectangular section, with a
 * live scaled preview, and on OK turns the values into a profile element. Defaults come from the
 * settings element. The confirmed values are drawn as a temporary outline at the origin, captured
 * into XML and tagged with the dimensions and orientation, and the outline entity is disposed
 * after capture. A cancelled dialog returns null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelleTra;
using UiText;

namespace App.FieldReset;

/// <summary>Dialog that defines a rectangular rail section and captures it as a profile element.</summary>
internal static class SectionBuilder
{
  internal static XElement BuildSection(XElement settings, string kind)
  {
    using (var form = new SettingsForm(kind == StringTable.GetString1056() ? StringTable.YV() : StringTable.Yu(), false))
    {
      // These are fallbacks for when the section's own attributes are absent. The larger becomes
      // the default length and the smaller the default height, so 40 and 10 give length 40 and
      // height 10.
      double first = Workflow.ReadDouble(settings, StringTable.GetCachedString534(), 40);
      double second = Workflow.ReadDouble(settings, StringTable.GetString927(), 10);
      TabPage tab = form.Tab(StringTable.Yv());
      form.AddNumber(tab, StringTable.YW(), StringTable.Yw(), Workflow.ReadDouble(settings, StringTable.YW(), Math.Max(first, second)), 0.1, 1000, 18);
      form.AddNumber(tab, StringTable.YX(), StringTable.Yx(), Workflow.ReadDouble(settings, StringTable.YX(), Math.Min(first, second)), 0.1, 1000, 68);
      // When no orientation is stored, the second option is preselected only if the second
      // fallback exceeds the first.
      form.AddChoice(tab, StringTable.YY(), new[] { StringTable.Yy(), StringTable.YZ() }, (settings.Attribute(StringTable.YY()) == null ? second > first : Workflow.ReadBool(settings, StringTable.YY(), false)) ? 1 : 0, 125);
      var preview = new PictureBox { Left = 18, Top = 185, Width = 612, Height = 220 };
      tab.Controls.Add(preview);
      preview.Paint += (sender, e) =>
      {
        e.Graphics.Clear(Color.FromArgb(244, 247, 250));
        double length = (double)form.Numbers[StringTable.YW()].Value;
        double height = (double)form.Numbers[StringTable.YX()].Value;
        bool upright = form.Choices[StringTable.YY()].SelectedIndex == 1;
        double w = upright ? height : length;
        double h = upright ? length : height;
        // The scale fits the rectangle into a 480 by 145 box. A 40 by 10 section gives min(12,
        // 14.5)=12, a 480 by 120 shape, centred and raised 10 px to leave room for the caption.
        double scale = Math.Min(480 / w, 145 / h);
        var box = new RectangleF((float)((preview.Width - w * scale) / 2), (float)((preview.Height - h * scale) / 2 - 10), (float)(w * scale), (float)(h * scale));
        e.Graphics.FillRectangle(Brushes.LightSteelBlue, box);
        e.Graphics.DrawRectangle(Pens.SteelBlue, box.X, box.Y, box.Width, box.Height);
        e.Graphics.DrawString(StringTable.aju() + length.ToString(StringTable.GetString346()) + StringTable.aAi() + height.ToString(StringTable.GetString346()) + StringTable.abo() + (upright ? StringTable.aQe() : StringTable.aQE()), form.Font, Brushes.DarkSlateGray, 12f, preview.Height - 30);
      };
      // Every number field and the choice repaint the preview, so the drawing follows edits before
      // confirmation.
      EventHandler changed = (sender, e) => preview.Invalidate();
      foreach (NumericUpDown number in form.Numbers.Values)
        number.ValueChanged += changed;
      form.Choices[StringTable.YY()].SelectedIndexChanged += (sender, e) => preview.Invalidate();
      form.Help(tab, StringTable.Yz(), 425);
      if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != DialogResult.OK)
        return null;
      double railLength = (double)form.Numbers[StringTable.YW()].Value;
      double railHeight = (double)form.Numbers[StringTable.YX()].Value;
      // The numeric ranges allow any pair of values, so the rule that height must not exceed
      // length is checked only after OK.
      if (railHeight > railLength)
        throw new ArgumentException(StringTable.yA());
      bool isUpright = form.Choices[StringTable.YY()].SelectedIndex == 1;
      // Upright swaps the rectangle's extents so that the length runs along Y. The using block
      // disposes the temporary outline once it has been captured.
      using (Entity outline = Workflow.Section(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, isUpright ? railHeight : railLength, isUpright ? railLength : railHeight, false, 0))
      {
        XElement section = RailProfiles.Capture((Curve)outline, StringTable.ya());
        section.SetAttributeValue(StringTable.yB(), StringTable.GetString141());
        section.SetAttributeValue(StringTable.yb(), StringTable.yC());
        section.SetAttributeValue(StringTable.yc(), StringTable.yD());
        section.SetAttributeValue(StringTable.YW(), railLength);
        section.SetAttributeValue(StringTable.YX(), railHeight);
        section.SetAttributeValue(StringTable.YY(), isUpright);
        // The label is built from the section after the attributes above have been set on it.
        section.SetAttributeValue(StringTable.GetCachedString533(), DimensionLabels.BuildLabel(section));
        return section;
      }
    }
  }
}
