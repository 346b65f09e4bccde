using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using App.FieldReset;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace SelleTra
{
    /// <summary>Finds the profile a rail setting uses and lets the user choose another from the library.</summary>
    internal static class RailProfilePicker
    {
        /// <summary>
        /// The profile stored under rail/key of the settings (the stored element itself). Without
        /// one, the plain section the rail is drawn with instead is captured from the settings'
        /// sizes, so there is always a profile to label and preview.
        /// </summary>
        internal static XElement Existing(XElement saved, string key)
        {
            XElement stored = saved?.Element("rail")?.Element(key)?.Element("profile");
            if (stored != null) return stored;
            bool circle = key == "handrail" && (int)Workflow.ReadDouble(saved, "railStyle", 0) == 1;
            double width = Workflow.ReadDouble(saved, key == "handrail" ? "railWidth" : key == "handrailstruts" ? "strutProfileWidth" : "ropeWidth", key == "handrail" ? 50 : 40);
            double depth = RailProfiles.Depth(saved, key);
            using (Entity section = Workflow.Section(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, width, depth, circle))
                return RailProfiles.Capture((Curve)section, key);
        }

        /// <summary>
        /// Lists the library profiles of the key with a preview; returns a copy of the chosen one,
        /// or null when the dialog is cancelled or nothing is chosen.
        /// </summary>
        internal static XElement Pick(Form owner, XElement current, string key)
        {
            List<XElement> profiles = RailProfiles.Library(key);
            using (Form dialog = new Form { Text = "Choose profile", ClientSize = new Size(660, 420), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, Font = owner?.Font ?? new Font("Segoe UI", 9F) })
            {
                ListBox list = new ListBox { Left = 12, Top = 12, Width = 250, Height = 350, IntegralHeight = false };
                PictureBox preview = new PictureBox { Left = 274, Top = 12, Width = 374, Height = 350 };
                Button ok = new Button { Text = "OK", Left = 448, Top = 374, Width = 95, Height = 34, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", Left = 553, Top = 374, Width = 95, Height = 34, DialogResult = DialogResult.Cancel };
                dialog.Controls.AddRange(new Control[] { list, preview, ok, cancel });
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                foreach (XElement profile in profiles) list.Items.Add((string)profile.Attribute("name") ?? DimensionLabels.BuildLabel(profile));
                // The current profile is preselected when the library holds one of the same name.
                int index = current == null ? -1 : profiles.FindIndex(p => (string)p.Attribute("name") == (string)current.Attribute("name"));
                if (profiles.Count > 0) list.SelectedIndex = Math.Max(0, index);
                list.SelectedIndexChanged += (sender, e) => preview.Invalidate();
                list.DoubleClick += (sender, e) => { if (list.SelectedIndex >= 0) dialog.DialogResult = DialogResult.OK; };
                preview.Paint += (sender, e) => { if (list.SelectedIndex >= 0) RailProfiles.Preview(e.Graphics, preview.Width, preview.Height, profiles[list.SelectedIndex]); };
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != DialogResult.OK || list.SelectedIndex < 0) return null;
                return new XElement(profiles[list.SelectedIndex]);
            }
        }
    }
}
