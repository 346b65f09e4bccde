/*
 * Replaces a WinForms tab strip with an owner-drawn ListBox sidebar that lists page titles and
 * drives selection. Enable widens a form on Load, shifts controls that sit right of its tab
 * controls, and attaches a sidebar to each TabControl that is a direct child of the form. Attach
 * links list and tabs through a shared syncing flag. FitNavigation sizes rows to the same text
 * area the draw handler uses.
 */
namespace SelleTra;

using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public static class SideTabs {
    static readonly TextFormatFlags NavigationText = TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;

    public static int PreferredNavigationWidth(ListBox nav, int maximum) {
        var longestText = nav.Items.Cast<object>()
            .Select(item => Convert.ToString(item) ?? "")
            .Select(text => TextRenderer.MeasureText(text, nav.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Width)
            .DefaultIfEmpty(0)
            .Max();
        // 28 pixels of padding and room for a scroll bar are added to the widest single-line
        // title; with no items only those remain.
        return Math.Min(maximum, longestText + 28 + SystemInformation.VerticalScrollBarWidth);
    }

    public static void FitNavigation(ListBox nav) {
        if (nav.IsDisposed || nav.Width < 1) return;
        // The 24 pixels match the text inset in the draw handler, so titles are measured at the
        // width they will wrap to.
        var width = Math.Max(1, nav.ClientSize.Width - 24 - SystemInformation.VerticalScrollBarWidth);
        var textHeight = nav.Items.Cast<object>()
            .Select(item => TextRenderer.MeasureText(Convert.ToString(item) ?? "", nav.Font, new Size(width, int.MaxValue), NavigationText).Height)
            .DefaultIfEmpty(nav.Font.Height)
            .Max();
        var verticalPadding = Math.Max(12, nav.Font.Height / 2);
        // Rows fit the tallest wrapped title plus padding, at least one font line plus padding,
        // capped at 255, the ListBox item height limit. Example: font height 15 gives padding 12,
        // and a two-line title of 30 gives rows of 42.
        var itemHeight = Math.Min(255, Math.Max(nav.Font.Height + verticalPadding, textHeight + verticalPadding));
        if (nav.ItemHeight != itemHeight) nav.ItemHeight = itemHeight;
        nav.Invalidate();
    }

    public static void Enable(Form form) {
        Licensing.DoubleBufferingHelper.AttachBufferedHandlers(form);
        form.Load += (_, _) => {
            var tabControls = form.Controls.OfType<TabControl>().ToList();
            if (tabControls.Count == 0) return;
            const int sidebarWidth = 160;
            // Bounds are captured first because growing the client area lets anchoring move or
            // stretch controls; the loop below rebuilds positions from these originals.
            var originalBounds = form.Controls.Cast<Control>().ToDictionary(control => control, control => control.Bounds);
            var originalMinimumSize = form.MinimumSize;
            var originalMaximumSize = form.MaximumSize;
            // The maximum is raised before the client area grows so the larger size is not
            // clamped.
            if (!originalMaximumSize.IsEmpty) form.MaximumSize = new Size(originalMaximumSize.Width + sidebarWidth, originalMaximumSize.Height);
            form.ClientSize = new Size(form.ClientSize.Width + sidebarWidth, form.ClientSize.Height);
            if (!originalMinimumSize.IsEmpty) form.MinimumSize = new Size(originalMinimumSize.Width + sidebarWidth, originalMinimumSize.Height);
            foreach (var pair in originalBounds) {
                var control = pair.Key;
                var bounds = pair.Value;
                if (control is TabControl) continue;
                // Controls anchored right but not left, or lying wholly right of a tab control,
                // shift by the sidebar width; all others return to their original bounds.
                if (((control.Anchor & AnchorStyles.Right) != 0 && (control.Anchor & AnchorStyles.Left) == 0) || tabControls.Any(tabs => bounds.Left >= originalBounds[tabs].Right)) {
                    control.Bounds = new Rectangle(bounds.X + sidebarWidth, bounds.Y, bounds.Width, bounds.Height);
                } else {
                    control.Bounds = bounds;
                }
            }
            foreach (var tabs in tabControls) {
                tabs.Bounds = originalBounds[tabs];
                Attach(tabs, sidebarWidth, preserveContent: true);
            }
            var screen = Screen.FromControl(form).WorkingArea;
            form.Location = new Point(Math.Max(screen.Left, screen.Left + (screen.Width - form.Width) / 2), Math.Max(screen.Top, screen.Top + (screen.Height - form.Height) / 2));
        };
    }

    /// <summary>
    /// Keeps a second call from adding another sidebar; entries are dropped on disposal.
    /// </summary>
    static readonly HashSet<TabControl> Attached = [];

    public static void Attach(TabControl tabs, int sidebarWidth, bool preserveContent) {
        if (tabs.Parent is null || Attached.Contains(tabs)) return;
        Attached.Add(tabs);
        tabs.Disposed += (_, _) => Attached.Remove(tabs);
        var parent = tabs.Parent;
        var area = tabs.Bounds;
        // A fill-docked control has no fixed bounds, so it takes the whole parent client area,
        // anchors on all sides and must shrink to make room.
        if (tabs.Dock == DockStyle.Fill) {
            tabs.Dock = DockStyle.None;
            area = parent.ClientRectangle;
            preserveContent = false;
            tabs.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        }
        var nav = new ListBox {
            Left = area.Left,
            Top = area.Top,
            Width = sidebarWidth - 8,
            Height = area.Height,
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(240, 244, 248),
            Font = tabs.Font,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = 43,
            IntegralHeight = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom,
            AccessibleName = "Workflow sections",
        };
        parent.Controls.Add(nav);
        // With preserveContent the tab control keeps its width and moves right, relying on the
        // parent having been widened; otherwise it gives up the sidebar width, down to 100.
        tabs.Bounds = new Rectangle(area.Left + sidebarWidth, area.Top, preserveContent ? area.Width : Math.Max(100, area.Width - sidebarWidth), area.Height);
        tabs.Appearance = TabAppearance.FlatButtons;
        tabs.SizeMode = TabSizeMode.Fixed;
        // One-pixel fixed headers and an empty draw handler leave the built-in strip drawing
        // nothing, so the list box is the visible navigation.
        tabs.ItemSize = new Size(1, 1);
        tabs.Multiline = false;
        tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        tabs.DrawItem += (_, _) => { };
        // Shared by refresh and both selection handlers so a change made by one control does not
        // echo back through the other.
        var syncing = false;
        Action refresh = () => {
            if (syncing) return;
            syncing = true;
            nav.Items.Clear();
            foreach (TabPage page in tabs.TabPages) {
                // Captions are title-cased and written back so pages and list match.
                page.Text = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(page.Text);
                nav.Items.Add(page.Text);
            }
            if (tabs.SelectedIndex >= 0 && tabs.SelectedIndex < nav.Items.Count) nav.SelectedIndex = tabs.SelectedIndex;
            syncing = false;
            FitNavigation(nav);
        };
        nav.DrawItem += (_, e) => {
            if (e.Index < 0) return;
            var selected = (e.State & DrawItemState.Selected) != 0;
            using (var brush = new SolidBrush(selected ? Color.FromArgb(215, 231, 245) : nav.BackColor)) e.Graphics.FillRectangle(brush, e.Bounds);
            var textBounds = new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 3, Math.Max(1, e.Bounds.Width - 24), Math.Max(1, e.Bounds.Height - 6));
            TextRenderer.DrawText(e.Graphics, Convert.ToString(nav.Items[e.Index]) ?? "", nav.Font, textBounds, selected ? Color.FromArgb(15, 60, 100) : Color.FromArgb(45, 55, 65), NavigationText | TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        };
        nav.SelectedIndexChanged += (_, _) => { if (!syncing && nav.SelectedIndex >= 0 && nav.SelectedIndex < tabs.TabPages.Count) tabs.SelectedIndex = nav.SelectedIndex; };
        tabs.SelectedIndexChanged += (_, _) => { if (syncing) return; syncing = true; nav.SelectedIndex = tabs.SelectedIndex; syncing = false; nav.Invalidate(); };
        tabs.ControlAdded += (_, _) => refresh();
        tabs.ControlRemoved += (_, _) => refresh();
        nav.SizeChanged += (_, _) => FitNavigation(nav);
        nav.FontChanged += (_, _) => FitNavigation(nav);
        refresh();
        nav.BringToFront();
    }
}
