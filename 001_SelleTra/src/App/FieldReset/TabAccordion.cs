/*
 * Regroups the controls of an existing settings form's tab pages into collapsible sections on a
 * new set of tab pages. BuildSettingsTabs snapshots the old pages by text and creates seven new
 * pages. Register moves chosen controls into a Panel under a header Button and records the group
 * in the static Pages map, where list order is display order. Relayout stacks headers and open
 * panels top to bottom and sets the page's scroll size, and each header click toggles its group
 * and calls Relayout. Map entries are dropped when the form is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SelleTra;
using UiText;

namespace App.FieldReset
{
    static class TabAccordion
    {
        /// <summary>
        /// Only pages created by BuildSettingsTabs get an entry, and each starts with an empty list
        /// before Register adds to it.
        /// </summary>
        static readonly Dictionary<TabPage, List<AccordionGroup>> Pages = new();

        /// <summary>
        /// Bounds holds each non-picture control's bounds as captured at registration and is fed to
        /// TabLayoutManager.LayoutRows on every relayout. Preview is the first PictureBox in the
        /// content, or null.
        /// </summary>
        internal sealed class AccordionGroup { internal Button Header; internal Panel Content; internal bool Open; internal Dictionary<Control, Rectangle> Bounds; internal PictureBox Preview; }

        /// <summary>
        /// A page without groups falls back to the PictureBoxes placed directly on it.
        /// </summary>
        internal static IEnumerable<PictureBox> GetPreviews(TabPage page) =>
            Pages.TryGetValue(page, out var groups) ? groups.Where(g => g.Preview != null).Select(g => g.Preview) : page.Controls.OfType<PictureBox>();

        /// <summary>
        /// Picks the preview of the last open group in list order, and returns null for a null
        /// page, an unregistered page or no open preview group.
        /// </summary>
        internal static PictureBox GetLastPreview(TabPage page) => page != null && Pages.TryGetValue(page, out var groups) ? groups.Where(g => g.Open && g.Preview != null).Select(g => g.Preview).LastOrDefault() : null;

        internal static bool Relayout(TabPage page, int width)
        {
            // False tells the caller this page is not an accordion page.
            if (!Pages.TryGetValue(page, out var groups)) return false;
            var original = page.AutoScrollPosition; page.AutoScrollPosition = Point.Empty;
            int y = 12;
            foreach (var group in groups)
            {
                // Each header is 34 high plus a 4 gap, so y advances by 38. With width 400 the
                // header spans 376 pixels from x=12, and it is never narrower than 60. Its text is
                // one of two prefixes chosen by Open, followed by the title kept in Tag.
                group.Header.SetBounds(12, y, Math.Max(60, width - 24), 34); group.Header.Text = (group.Open ? StringTable.aKM() : StringTable.aKl()) + Convert.ToString(group.Header.Tag); y += 38;
                group.Content.Visible = group.Open;
                if (group.Open)
                {
                    // After LayoutRows the panel height is read from AutoScrollMinSize, and that
                    // minimum is then cleared so the page scrolls rather than the panel. Max(1, …)
                    // keeps the provisional height positive.
                    group.Content.SetBounds(0, y, width, Math.Max(1, group.Content.Height)); TabLayoutManager.LayoutRows(group.Content, group.Bounds, width); group.Content.AutoScroll = false; group.Content.Height = group.Content.AutoScrollMinSize.Height; group.Content.AutoScrollMinSize = Size.Empty; y += group.Content.Height + 10;
                }
            }
            // The scroll height is the stacked content plus a 12 bottom margin.
            page.AutoScroll = true; page.AutoScrollMinSize = new Size(0, y + 12); page.AutoScrollPosition = new Point(-original.X, -original.Y);
            return true;
        }

        static void Register(TabPage page, string title, IEnumerable<Control> items, bool open)
        {
            // The items are copied first because adding a control to the panel removes it from its
            // old parent's collection, which may be the source being enumerated.
            var controls = items.ToArray();
            // An empty selection creates no group and no header.
            if (controls.Length == 0) return;
            int min = controls.Min(control => control.Top);
            var content = new Panel { AutoScroll = false };
            // Shifts the controls so the topmost sits at y=12. Tops of 58 and 100 give min 58 and
            // a shift of 46, which leaves them at 12 and 54.
            foreach (var control in controls) { control.Top -= min - 12; content.Controls.Add(control); }
            var preview = content.Controls.OfType<PictureBox>().FirstOrDefault();
            // Bounds are captured after the shift, and pictures are left out of them.
            var group = new AccordionGroup { Header = new Button { Tag = title, TextAlign = ContentAlignment.MiddleLeft, FlatStyle = FlatStyle.Flat }, Content = content, Open = open, Preview = preview, Bounds = content.Controls.Cast<Control>().Where(control => !(control is PictureBox)).ToDictionary(control => control, control => control.Bounds) };
            // Pages[page] must already exist, which the tab helper in BuildSettingsTabs ensures.
            Pages[page].Add(group); page.Controls.AddRange(new Control[] { group.Header, content });
            group.Header.Click += (s, e) =>
            {
                group.Open = !group.Open;
                // The title of the last opened group is stored in Tag, and GetPageKey reads it
                // back.
                if (group.Open) page.Tag = title;
                // Opening a group that has a preview closes every other preview group on the page.
                if (group.Open && group.Preview != null) foreach (var other in Pages[page].Where(other => other != group && other.Preview != null)) other.Open = false;
                Relayout(page, Math.Max(100, page.ClientSize.Width - 24));
                page.FindForm()?.Invalidate(true);
            };
        }

        internal static void BuildSettingsTabs(SettingsForm f)
        {
            // Old pages are keyed by their Text. The tab helper registers an empty group list for
            // each new page.
            var old = f.Tabs.TabPages.Cast<TabPage>().ToDictionary(page => page.Text, page => page); f.Tabs.TabPages.Clear(); Func<string, TabPage> tab = name => { var page = f.Tab(name); Pages[page] = new(); return page; };
            var assembly = tab(StringTable.aKm()); var handrail = tab(StringTable.Kk()); var rails = tab(StringTable.aKN()); var infills = tab(StringTable.GetCachedString557()); var posts = tab(StringTable.GetString803()); var setout = tab(StringTable.aKn()); var presets = tab(StringTable.GetString308());
            // When no old page has that title, move does nothing.
            Action<TabPage, string, string, bool> move = (page, oldTitle, title, open) => { if (old.TryGetValue(oldTitle, out var source)) Register(page, title, source.Controls.Cast<Control>(), open); };
            // The mode combo is hidden and detached from the main tab, and from here the include
            // checkbox drives it.
            f.Choices[StringTable.aHB()].Items[0] = StringTable.aKO(); f.Choices[StringTable.aHB()].Items[1] = StringTable.aKo(); f.Choices[StringTable.aHB()].Items[2] = StringTable.aKP(); var mainTab = old[StringTable.GetString995()]; var mode = f.Choices[StringTable.GetString997()]; mode.Visible = false; mainTab.Controls.Remove(mode);
            // ToArray avoids modifying the Controls collection while it is being enumerated.
            foreach (var button in mainTab.Controls.OfType<Button>().Where(button => button.Text.IndexOf(StringTable.aRB(), StringComparison.OrdinalIgnoreCase) >= 0).ToArray()) mainTab.Controls.Remove(button);
            foreach (var label in mainTab.Controls.OfType<Label>().Where(label => label.Top < 100)) label.Text = StringTable.aKp();
            // Checked when the mode index is 1 or 2.
            var include = new CheckBox { Left = 18, Top = 0, Width = 600, Height = 36, Text = StringTable.aKQ(), Checked = mode.SelectedIndex == 1 || mode.SelectedIndex == 2 };
            var help = new Label { Left = 18, Top = 43, Width = 600, Height = 52, Text = StringTable.aKq() };
            Register(infills, StringTable.aKR(), new Control[] { include, help }, true);
            bool sync = false;
            // The sync flag breaks the loop in which a mode change sets include.Checked, whose
            // handler would otherwise write mode again.
            Action state = () => { if (sync) return; sync = true; include.Checked = mode.SelectedIndex == 1 || mode.SelectedIndex == 2; sync = false; };
            // When include is unchecked, the mode becomes 3 if the other checkbox is checked and 0
            // otherwise.
            include.CheckedChanged += (s, e) => { if (!sync) mode.SelectedIndex = include.Checked ? 1 : (f.Checks[StringTable.GetString1052()].Checked ? 3 : 0); };
            // The other checkbox changes the mode only while include is unchecked.
            f.Checks[StringTable.GetString1052()].CheckedChanged += (s, e) => { if (!include.Checked) mode.SelectedIndex = f.Checks[StringTable.GetString1052()].Checked ? 3 : 0; };
            mode.SelectedIndexChanged += (s, e) => state();
            // These controls are pulled out by vertical range before move handles the same old
            // page, so that call only takes the controls that remain.
            var stockItems = old[StringTable.zO()].Controls.Cast<Control>().Where(c => c.Top >= 58 && c.Top < 155).ToArray();
            Register(rails, StringTable.aKr(), stockItems, false);
            var joinItems = old[StringTable.aaE()].Controls.Cast<Control>().Where(c => c.Top >= 160 && c.Top < 310).ToArray();
            Register(setout, StringTable.aKS(), joinItems, false);
            move(assembly, StringTable.GetString995(), StringTable.aKs(), true); move(assembly, StringTable.aiX(), StringTable.aKT(), false); move(assembly, StringTable.aIl(), StringTable.aKt(), false); move(handrail, StringTable.Kk(), StringTable.aKU(), true); move(handrail, StringTable.zO(), StringTable.GetCachedString545(), false); move(handrail, StringTable.zS(), StringTable.aKu(), false); move(handrail, StringTable.pX(), StringTable.aKV(), false); move(handrail, StringTable.Qe(), StringTable.aKv(), false); move(handrail, StringTable.QE(), StringTable.aKW(), false); move(handrail, StringTable.Yf(), StringTable.aKw(), false);
            move(rails, StringTable.ain(), StringTable.aKX(), true); move(rails, StringTable.ajk(), StringTable.aKx(), false); move(rails, StringTable.aiU(), StringTable.aKY(), false); move(infills, StringTable.aaB(), StringTable.aKy(), true); move(infills, StringTable.aaP(), StringTable.aKZ(), true); move(posts, StringTable.aaE(), StringTable.aKz(), true); move(posts, StringTable.aaW(), StringTable.akA(), false);
            move(setout, StringTable.aHK(), StringTable.aka(), true); move(setout, StringTable.aHn(), StringTable.akB(), false); move(setout, StringTable.aHS(), StringTable.akb(), false); move(setout, StringTable.aHs(), StringTable.akC(), false); move(presets, StringTable.GetString1029(), StringTable.akc(), true);
            // Register left the closed range-based group first, so the first open group is moved
            // to the top.
            foreach (var page in new[] { rails, setout })
            {
                var groups = Pages[page]; var item = groups.First(group => group.Open); groups.Remove(item); groups.Insert(0, item);
            }
            // Rewrites label texts in every group of the seven new pages by chained substring
            // replacements.
            foreach (var groups in Pages.Where(p => new[] { assembly, handrail, rails, infills, posts, setout, presets }.Contains(p.Key)).Select(p => p.Value))
                foreach (var group in groups) foreach (var label in group.Content.Controls.OfType<Label>()) { Control control = label; control.Text = control.Text.Replace(StringTable.akD(), StringTable.akd()).Replace(StringTable.akE(), StringTable.ake()).Replace(StringTable.akF(), StringTable.akf()).Replace(StringTable.aaE(), StringTable.aKS()); }
            // The pages are re-added in their final display order.
            f.Tabs.TabPages.Clear(); foreach (var page in new[] { handrail, rails, infills, setout, posts, assembly, presets }) f.Tabs.TabPages.Add(page);
            // Disposal removes the static map entries and disposes the old pages, which are no
            // longer in Tabs.
            f.Disposed += (s, e) => { foreach (var page in new[] { assembly, handrail, rails, infills, posts, setout, presets }) Pages.Remove(page); foreach (var page in old.Values) page.Dispose(); };
        }

        /// <summary>
        /// The key is the page Text, a separator and the last opened title, with a fixed string for
        /// a null page.
        /// </summary>
        internal static string GetPageKey(TabPage page) => page == null ? StringTable.GetString8() : page.Text + StringTable.uL() + Convert.ToString(page.Tag);

        /// <summary>
        /// Maps a name to one of four new page names when it contains a listed substring, ignoring
        /// case. The first matching check wins, a name with no match is returned unchanged, and
        /// null gives null.
        /// </summary>
        internal static string NormalizeTabName(string value)
        {
            if (value == null) return null;
            if (value.IndexOf(StringTable.GetCachedString662(), StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf(StringTable.rL(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.GetCachedString557();
            if (value.IndexOf(StringTable.lD(), StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf(StringTable.aHy(), StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf(StringTable.aHK(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.aKn();
            if (value.IndexOf(StringTable.akG(), StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf(StringTable.Tz(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.GetString803();
            if (value.IndexOf(StringTable.akg(), StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf(StringTable.zo(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.aKN();
            return value;
        }
    }
}
