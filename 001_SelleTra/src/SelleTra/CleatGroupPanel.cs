using System.Collections.Generic;
using System.Windows.Forms;

namespace SelleTra
{
  /// <summary>
  /// The inputs of one cleat group on its CleatPanel tab: the enable and both-sides checks and the
  /// sizes and holes of CleatConfig.
  /// </summary>
  public sealed class CleatGroupPanel : Panel
  {
    private readonly CheckBox enabled = new CheckBox { Left = 12, Top = 12, Width = 300, Text = "Enabled" };
    private readonly CheckBox both = new CheckBox { Left = 12, Top = 42, Width = 300 };
    private readonly Dictionary<string, NumericUpDown> numbers = new Dictionary<string, NumericUpDown>();

    public CleatGroupPanel(string group)
    {
      Dock = DockStyle.Fill;
      AutoScroll = true;
      // Door groups use the check for services, the others for cleats on both sides (as
      // CleatConfig.Save writes UseServices only for Door groups).
      both.Text = group.EndsWith("Door") ? "Use services" : "Both sides";
      Controls.Add(enabled); Controls.Add(both);
      int top = 76;
      foreach (string name in CleatConfig.Values)
      {
        Controls.Add(new Label { Left = 12, Top = top + 3, Width = 150, Text = name });
        var box = new NumericUpDown { Left = 170, Top = top, Width = 120, Minimum = 0, Maximum = 100000, DecimalPlaces = name == "HoleCount" ? 0 : 1 };
        numbers.Add(name, box); Controls.Add(box);
        top += 32;
      }
      enabled.CheckedChanged += (s, e) => Context(null);
    }

    public void Load(CleatConfig c)
    {
      enabled.Checked = c.Enabled; both.Checked = c.Both;
      numbers["Offset"].Value = (decimal)c.Offset;
      numbers["Length"].Value = (decimal)c.Length;
      numbers["Width"].Value = (decimal)c.Width;
      numbers["Thickness"].Value = (decimal)c.Thickness;
      numbers["Drop"].Value = (decimal)c.Drop;
      numbers["Edge"].Value = (decimal)c.Edge;
      numbers["HoleCount"].Value = (decimal)c.HoleCount;
      numbers["HoleDiameter"].Value = (decimal)c.HoleDiameter;
      numbers["HoleEndDistance"].Value = (decimal)c.HoleEndDistance;
    }

    /// <summary>
    /// The group's values follow its enable check; hole sizes also need at least one hole.
    /// </summary>
    public void Context(object s)
    {
      both.Enabled = enabled.Checked;
      foreach (var kv in numbers)
        kv.Value.Enabled = enabled.Checked && (kv.Key == "HoleCount" || !kv.Key.StartsWith("Hole") || numbers["HoleCount"].Value > 0);
    }

    public CleatConfig Read() => new CleatConfig
    {
      Enabled = enabled.Checked,
      Both = both.Checked,
      Offset = (double)numbers["Offset"].Value,
      Length = (double)numbers["Length"].Value,
      Width = (double)numbers["Width"].Value,
      Thickness = (double)numbers["Thickness"].Value,
      Drop = (double)numbers["Drop"].Value,
      Edge = (double)numbers["Edge"].Value,
      HoleCount = (int)numbers["HoleCount"].Value,
      HoleDiameter = (double)numbers["HoleDiameter"].Value,
      HoleEndDistance = (double)numbers["HoleEndDistance"].Value
    };
  }
}
