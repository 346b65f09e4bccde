/*
 * Builds per-joist z levels from stored rise settings and lets the operator edit the per-joist
 * rises on a Rise tab of the settings form. ManualRiseLevels.Build reads the ManualRiseMode
 * attribute. Mode 2 expands uniform TreadRise and MachineEndRise values, and mode 3 reads Level
 * elements with a Z attribute. ManualRiseEditor fills a grid from those Level elements or from the
 * uniform rises and shows a running cumulative z starting at FirstZ. It validates the rows when
 * the form closes with OK, and Save rewrites the ManualRiseLevels element in the format Build
 * reads in mode 3.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace SelleTra
{
    /// <summary>Cumulative z levels built from the stored manual rise mode.
    /// The first joist starts at zero; later joists are cumulative and may
    /// repeat a level.</summary>
    public static class ManualRiseLevels
    {
        /// <summary>End levels for count joists.  The first level is zero.  In
        /// uniform mode the last rise is the machine end rise, and joists before
        /// firstFlight do not rise.</summary>
        public static double[] Build(
            System.Xml.Linq.XElement spec, int count, int firstFlight = 0)
        {
            // The array has count+1 entries: levels[0] is the start at zero and levels[i+1] is the
            // end of joist i. Modes below 2 return all zeros.
            double[] levels = new double[count + 1];
            // The stored number is truncated, so for example 2.7 is read as mode 2.
            int mode = (int)ReadNumber(spec, "ManualRiseMode", 0.0);
            if (mode < 2)
            {
                return levels;
            }
            if (mode != 2 && mode != 3)
            {
                throw new System.ArgumentException("Choose a valid manual rise method.");
            }
            var entries = spec.Element("ManualRiseLevels")?.Elements("Level").ToArray()
                ?? new System.Xml.Linq.XElement[0];
            // Uniform mode is expanded from the stored rises; explicit mode
            // uses the operator's per-joist rows.
            if (mode == 3 && entries.Length != count)
            {
                throw new System.ArgumentException(
                    "Manual rise rows no longer match the current joist count.");
            }
            // Example in mode 2 with count 3, firstFlight 2, TreadRise 180 and MachineEndRise 50.
            // Row 0 gives 0 because 1 < 2, row 1 gives 180, and the last row gives 50. The result
            // is [0, 0, 180, 230].
            for (int i = 0; i < count; i++)
            {
                double local = mode == 2
                    ? (i + 1 < count
                        ? (i + 1 < firstFlight ? 0.0 : ReadNumber(spec, "TreadRise", 180.0))
                        : ReadNumber(spec, "MachineEndRise", 0.0))
                    : ReadNumber(entries[i], "Z", double.NaN);
                // Every local rise must lie between 0 and 10000, so the levels never decrease,
                // although consecutive levels can be equal.
                if (double.IsNaN(local) || double.IsInfinity(local)
                    || local < 0 || local > 10000)
                {
                    throw new System.ArgumentException(
                        "Manual rise " + (i + 1) + " is invalid.");
                }
                levels[i + 1] = levels[i] + local;
            }
            return levels;
        }

        private static double ReadNumber(
            System.Xml.Linq.XElement element, string name, double fallback)
        {
            // A missing attribute returns the fallback. In mode 3 the fallback is NaN, so a Level
            // element without Z fails the range check.
            System.Xml.Linq.XAttribute attribute = element.Attribute(name);
            if (attribute == null)
            {
                return fallback;
            }
            double value;
            // Stored values are parsed with the invariant culture, so they do not depend on the
            // machine's locale. Text that is present but unparsable throws instead of falling
            // back.
            if (!double.TryParse(
                attribute.Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value)
                || double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new System.ArgumentException(
                    "Stored " + name + " is not a valid number.");
            }
            return value;
        }
    }

    /// <summary>Editor-owned z rises.  Rows without saved levels are
    /// prepopulated from the uniform rises; every row is stored verbatim.</summary>
    public sealed class ManualRiseEditor
    {
        /// <summary>
        /// refresh writes to the cumulative column, which raises CellValueChanged again. This flag
        /// stops that from re-entering refresh.
        /// </summary>
        private bool refreshing;
        private readonly System.Windows.Forms.DataGridView grid;
        private readonly System.Windows.Forms.Label total;
        private readonly SettingsForm form;
        private readonly TabPage page;

        public ManualRiseEditor(SettingsForm f, System.Xml.Linq.XElement spec, int count)
        {
            form = f; page = f.Tab("Rise");
            f.Help(page, "Enter one local rise for each joist.  The first joist " +
                "is held at its start; every later joist is cumulative and may " +
                "repeat one level.  The saved rise levels are used verbatim.", 12);
            grid = new System.Windows.Forms.DataGridView {
                Left = 18, Top = 105, Width = 612, Height = 270,
                Anchor = System.Windows.Forms.AnchorStyles.Top |
                    System.Windows.Forms.AnchorStyles.Bottom |
                    System.Windows.Forms.AnchorStyles.Left |
                    System.Windows.Forms.AnchorStyles.Right,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = false, RowHeadersVisible = false,
                AutoSizeColumnsMode =
                    System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill };
            grid.Columns.Add("Joist", "Joist"); grid.Columns.Add("Local", "Local rise");
            grid.Columns.Add("Cumulative", "Cumulative z");
            // Only the Local rise column can be edited; the joist number and the cumulative z are
            // output only.
            grid.Columns[0].ReadOnly = grid.Columns[2].ReadOnly = true;
            grid.Columns[0].SortMode = grid.Columns[1].SortMode =
                grid.Columns[2].SortMode =
                System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            page.Controls.Add(grid);
            var body = spec.Element("ManualRiseLevels");
            var e = body == null
                ? new System.Xml.Linq.XElement[0] : body.Elements("Level").ToArray();
            for (int i = 0; i < count; i++)
            {
                // Saved Z text is shown as stored. Rows beyond the saved levels are filled from
                // TreadRise, or from MachineEndRise for the last row, in the current culture. The
                // cumulative column shows "0.0000" until the first refresh.
                grid.Rows.Add(i + 1, i < e.Length ? (string)e[i].Attribute("Z")
                    : ((i + 1 < count ? Workflow.ReadDouble(spec, "TreadRise", 180)
                        : Workflow.ReadDouble(spec, "MachineEndRise", 0))
                        .ToString("0.0###", System.Globalization.CultureInfo.CurrentCulture)),
                    "0.0000");
            }
            total = new System.Windows.Forms.Label { Left = 18, Top = 390, Width = 612,
                Height = 45, Anchor = System.Windows.Forms.AnchorStyles.Left |
                    System.Windows.Forms.AnchorStyles.Right |
                    System.Windows.Forms.AnchorStyles.Bottom };
            page.Controls.Add(total);
            grid.CellValueChanged += (d, e) => refresh();
            f.Numbers["FirstZ"].ValueChanged += (d, e) => refresh();
            // Grid data errors are suppressed, because invalid text is reported by load when the
            // form closes.
            grid.DataError += delegate(object d, System.Windows.Forms.DataGridViewDataErrorEventArgs e) {
                e.ThrowException = false;
            };
            // Validation runs only when the form closes with OK and the profile model at index 3
            // is chosen. On failure the close is cancelled, DialogResult is reset, and the Rise
            // tab is brought forward with a warning.
            f.FormClosing += delegate(object d, System.Windows.Forms.FormClosingEventArgs e) {
                if (f.DialogResult != System.Windows.Forms.DialogResult.OK
                    || f.Choices["Profile model"].SelectedIndex != 3) return;
                // EndEdit commits a cell that is still being edited, so load sees the value that
                // was last typed.
                try { grid.EndEdit(); load(); }
                catch (System.ArgumentException x) { e.Cancel = true;
                    f.DialogResult = System.Windows.Forms.DialogResult.None;
                    f.Tabs.SelectedTab = page;
                    System.Windows.Forms.MessageBox.Show(f, x.Message, "Invalid rise",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning); }
            };
            refresh();
        }

        private double[] load()
        {
            double[] local = new double[grid.Rows.Count];
            for (int i = 0; i < local.Length; i++)
            {
                double d; string s = Convert.ToString(grid.Rows[i].Cells[1].Value);
                // The current culture is tried first and the invariant culture second. A value
                // written in invariant form therefore still parses when the locale uses a
                // different decimal separator. Each value must lie between 0 and 10000, the same
                // range Build enforces.
                if (!(double.TryParse(s, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.CurrentCulture, out d)
                    || double.TryParse(s, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out d))
                    || double.IsNaN(d) || double.IsInfinity(d) || d < 0 || d > 10000)
                    throw new System.ArgumentException("Manual rise " + (i + 1) + " is invalid.");
                local[i] = d;
            }
            return local;
        }

        private void refresh()
        {
            if (refreshing) return;
            refreshing = true;
            try
            {
                double[] local = load();
                // The running total starts at the form's FirstZ, whereas Build starts its levels
                // at zero. The final value is shown as the machine-end z.
                double z = (double)form.Numbers["FirstZ"].Value;
                for (int i = 0; i < local.Length; i++)
                {
                    z += local[i];
                    grid.Rows[i].Cells[2].Value = z.ToString("0.0000");
                }
                total.Text = "Machine end: " + z.ToString("0.0000") + " mm";
            }
            catch (System.ArgumentException) { total.Text = "Fix the highlighted rise row."; }
            finally { refreshing = false; }
        }

        public void SetEnabled(bool enabled)
        {
            // Only the grid is disabled. The total label is greyed out but keeps its text.
            grid.Enabled = enabled;
            total.ForeColor = enabled ? System.Drawing.Color.Black : System.Drawing.Color.Gray;
        }

        public void Save(System.Xml.Linq.XElement spec)
        {
            // Save does nothing unless profile model 3 is selected. An invalid row throws
            // ArgumentException before the existing element is touched.
            if (form.Choices["Profile model"].SelectedIndex != 3) return;
            double[] local = load();
            // The old element is removed before the new one is added, so the spec holds a single
            // ManualRiseLevels element.
            if (spec.Element("ManualRiseLevels") != null) spec.Element("ManualRiseLevels").Remove();
            spec.Add(new System.Xml.Linq.XElement("ManualRiseLevels",
                local.Select(z => new System.Xml.Linq.XElement("Level",
                    new System.Xml.Linq.XAttribute("Z", z)))));
        }
    }
}
