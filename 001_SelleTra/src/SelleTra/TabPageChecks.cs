using System.Windows.Forms;

namespace SelleTra;

/// <summary>The fabrication dialogs ask a tab page whether it is checked: whether a check box on it is ticked.</summary>
internal static class TabPageChecks
{
    extension(TabPage page)
    {
        public bool Checked => page.Controls.OfType<CheckBox>().Any(c => c.Checked);
    }
}
