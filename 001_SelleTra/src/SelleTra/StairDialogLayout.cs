/*
 * Lays out WinForms dialogs at the screen's DPI. On Load it rescales a form's controls once, then
 * rearranges them into a header, a scrolling body and a footer, and repeats that arrangement
 * whenever the client size or selected tab changes. Apply stores one FormLayout per form in a
 * static dictionary that ScaleOf and Refresh read later. Forms passed to TrackForm are handed to
 * StairPlanDialogLayout instead, both on Load and on Refresh. Disposed handlers drop forms from
 * both static collections.
 */
using Licensing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using UiText;

namespace SelleTra;

public static class StairDialogLayout
{
    /// <summary>
    /// Initialize checks this set when Load fires, so TrackForm must run before Load for an applied
    /// form to skip FormLayout; Refresh checks it on each call.
    /// </summary>
    private static readonly HashSet<Form> StairPlanForms = [];
    internal static void TrackForm(Form d)
    {
        Form a = d;
        StairPlanForms.Add(a);
        // Removing the form on Disposed keeps the static set from holding disposed forms.
        a.Disposed += delegate
        {
            StairPlanForms.Remove(a);
        };
    }

    private static readonly Dictionary<Form, FormLayout> Layouts = [];

    /// <summary>
    /// Returns 1 for forms never passed to Apply. It also returns 1 until Initialize has measured
    /// the DPI, and stays at 1 if Initialize returned early.
    /// </summary>
    public static float ScaleOf(Form form)
    {
        if (!Layouts.TryGetValue(form, out FormLayout layout))
        {
            return 1F;
        }
        return layout.Scale;
    }

    /// <summary>
    /// A FormLayout that has not finished Initialize ignores Relayout, so calling Refresh before
    /// Load does nothing for non-tracked forms.
    /// </summary>
    public static void Refresh(Form form)
    {
        if (StairPlanForms.Contains(form))
        {
            StairPlanDialogLayout.Refresh(form);
            return;
        }
        if (Layouts.TryGetValue(form, out FormLayout layout))
        {
            layout.Relayout();
        }
    }

    /// <summary>
    /// Buffered handlers are attached on every call, including repeated ones. The layout object is
    /// created only once per form. With AutoScaleMode off, the framework does not rescale the form
    /// on top of the DPI factor ScaleControls applies on Load.
    /// </summary>
    public static void Apply(Form form)
    {
        Form a = form;
        DoubleBufferingHelper.AttachBufferedHandlers(a);
        if (Layouts.ContainsKey(a))
        {
            return;
        }
        a.AutoScaleMode = AutoScaleMode.None;
        FormLayout layout = new(a);
        Layouts.Add(a, layout);
        a.Load += delegate
        {
            layout.Initialize();
        };
        a.Disposed += delegate
        {
            Layouts.Remove(a);
        };
    }

    /// <summary>
    /// Makes the form resizable and fits it to its screen's working area. The size can only shrink,
    /// never grow. Example: working area 1920x1040 at the origin and a form of 800x600 gives
    /// location (560, 220). Max(0) keeps the top-left corner inside the area when the form is still
    /// larger.
    /// </summary>
    public static void FitWindow(Form form)
    {
        form.MaximumSize = Size.Empty;
        form.FormBorderStyle = FormBorderStyle.Sizable;
        form.MaximizeBox = true;
        form.MinimizeBox = true;
        Rectangle wa = Screen.FromControl(form).WorkingArea;
        form.MinimumSize = new Size(Math.Min(640, wa.Width), Math.Min(360, wa.Height));
        form.Size = new Size(
            Math.Min(form.Width, Math.Max(1, wa.Width - 20)),
            Math.Min(form.Height, Math.Max(1, wa.Height - 20)));
        form.Location = new Point(
            wa.Left + Math.Max(0, (wa.Width - form.Width) / 2),
            wa.Top + Math.Max(0, (wa.Height - form.Height) / 2));
    }

    /// <summary>
    /// Holds the form's direct children as Initialize sorted them: headings for the header, buttons
    /// for the footer, and the nav list, tabs and previews for the body. The busy flag makes a
    /// Relayout call that arrives while another is running return at once.
    /// </summary>
    private sealed class FormLayout
    {
        private readonly Form form;
        private TabControl tabs;
        private ListBox nav;
        private Panel header;
        private Panel body;
        private Panel footer;
        private Control[] headings;
        private Control[] previews;
        private Button[] buttons;
        private Size[] buttonSizes;
        private int settingsWidth;
        private int previewWidth;
        private bool initialized;
        private bool busy;

        /// <summary>
        /// Rounds up. At Scale 1.25, Scaled(12) is 15 and Scaled(105) is 132.
        /// </summary>
        private int Scaled(int d) => (int)Math.Ceiling(d * Scale);

        public float Scale = 1F;

        public FormLayout(Form d) => form = d;

        /// <summary>
        /// Walks the tree depth-first with each parent before its children. ScaleControls reverses
        /// this order so that children resume layout before their parents.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control a in parent.Controls)
            {
                yield return a;
                foreach (Control b in Descendants(a))
                {
                    yield return b;
                }
            }
        }

        /// <summary>
        /// Bounds, anchors and docks are all captured before anything moves. Otherwise resizing a
        /// parent would shift its anchored or docked children before their own turn. With every
        /// control pinned top-left and undocked, each one gets exactly its original bounds times
        /// scale. Example: (10, 20, 100, 30) at 1.5 becomes (15, 30, 150, 45).
        /// </summary>
        private static void ScaleControls(Control root, float scale)
        {
            Control[] controls = Descendants(root).ToArray();
            Dictionary<Control, Rectangle> bounds = controls.ToDictionary(g => g, g => g.Bounds);
            Dictionary<Control, AnchorStyles> anchors = controls.ToDictionary(g => g, g => g.Anchor);
            Dictionary<Control, DockStyle> docks = controls.ToDictionary(g => g, g => g.Dock);
            root.SuspendLayout();
            foreach (Control control in controls)
            {
                control.SuspendLayout();
                if (control is ContainerControl container)
                {
                    container.AutoScaleMode = AutoScaleMode.None;
                }
                control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                control.Dock = DockStyle.None;
            }
            foreach (Control control in controls)
            {
                Rectangle rect = bounds[control];
                control.SetBounds(
                    (int)Math.Round(rect.X * scale),
                    (int)Math.Round(rect.Y * scale),
                    (int)Math.Round(rect.Width * scale),
                    (int)Math.Round(rect.Height * scale));
            }
            foreach (Control control in Enumerable.Reverse(controls))
            {
                control.Anchor = anchors[control];
                control.Dock = docks[control];
                control.ResumeLayout(false);
            }
            root.ResumeLayout(false);
        }

        /// <summary>
        /// Runs on Load. Only the form's direct children are searched. If there is no TabControl,
        /// or no ListBox with the matching AccessibleName, it returns without setting initialized,
        /// so the form stays unscaled and Relayout stays inert.
        /// </summary>
        public void Initialize()
        {
            if (initialized || form.IsDisposed)
            {
                return;
            }
            if (StairPlanForms.Contains(form))
            {
                StairPlanDialogLayout.ApplyNow(form);
                return;
            }
            tabs = form.Controls.OfType<TabControl>().FirstOrDefault();
            nav = form.Controls.OfType<ListBox>().FirstOrDefault(g => g.AccessibleName == StringTable.abj());
            if (tabs is null || nav is null)
            {
                return;
            }
            initialized = true;
            using (Graphics graphics = form.CreateGraphics())
            {
                // 144 DPI gives 1.5. The floor of 1 keeps low-DPI screens from shrinking the
                // dialog.
                Scale = Math.Max(1F, graphics.DpiX / 96F);
            }
            ScaleControls(form, Scale);
            Control[] allControls = form.Controls.Cast<Control>().ToArray();
            int tabTop = tabs.Top;
            // Buttons are the direct-child buttons whose top is no more than 12 scaled pixels
            // above the tab control's bottom, ordered left to right. Headings are the other
            // controls above the tabs. Previews are whatever remains. A non-button casts to null,
            // which the buttons array never contains.
            buttons = [.. allControls.OfType<Button>().Where(d => d.Top >= tabs.Bottom - Scaled(12)).OrderBy(d => d.Left)];
            buttonSizes = [.. buttons.Select(d => new Size(Math.Max(Scaled(105), d.Width), Math.Max(Scaled(36), d.Height)))];
            headings = [.. allControls.Where(d => d != tabs && d != nav && !buttons.Contains(d as Button) && d.Top < tabTop).OrderBy(d => d.Left)];
            previews = [.. allControls.Where(d => d != tabs && d != nav && !buttons.Contains(d as Button) && !headings.Contains(d)).OrderBy(d => d.Top)];
            settingsWidth = tabs.Width;
            // With no previews the width is 0. Otherwise it is the widest preview, but at least
            // 280 scaled pixels.
            previewWidth = previews.Length == 0 ? 0 : Math.Max(Scaled(280), previews.Max(d => d.Width));
            header = new Panel { Name = StringTable.aQY(), BackColor = form.BackColor };
            body = new Panel { Name = StringTable.aQy(), BackColor = form.BackColor, AutoScroll = true };
            footer = new Panel { Name = StringTable.aQZ(), BackColor = form.BackColor };
            form.SuspendLayout();
            foreach (Control control in allControls)
            {
                control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            }
            // Adding a control to a panel takes it off the form. Its final position inside the
            // panel is set by Relayout.
            form.Controls.AddRange([header, body, footer]);
            foreach (Control heading in headings)
            {
                header.Controls.Add(heading);
            }
            foreach (Button button in buttons)
            {
                footer.Controls.Add(button);
            }
            body.Controls.Add(nav);
            body.Controls.Add(tabs);
            foreach (Control preview in previews)
            {
                body.Controls.Add(preview);
            }
            tabs.Dock = DockStyle.None;
            // ArrangeTabPage runs on each page first. The page's scroll size is then recomputed
            // from its undocked controls plus an 18-pixel scaled margin, replacing the unscaled
            // margin ArrangeTabPage set.
            foreach (TabPage page in tabs.TabPages)
            {
                ArrangeTabPage(page);
                page.AutoScroll = true;
                int contentWidth = page.Controls.Cast<Control>().Where(d => d.Dock == DockStyle.None).Select(d => d.Right).DefaultIfEmpty(0).Max();
                int contentHeight = page.Controls.Cast<Control>().Where(d => d.Dock == DockStyle.None).Select(d => d.Bottom).DefaultIfEmpty(0).Max();
                page.AutoScrollMinSize = new Size(
                    contentWidth == 0 ? 0 : contentWidth + Scaled(18),
                    contentHeight == 0 ? 0 : contentHeight + Scaled(18));
            }
            nav.ItemHeight = Math.Max(Scaled(44), nav.ItemHeight);
            form.MinimumSize = Size.Empty;
            form.MaximumSize = Size.Empty;
            form.FormBorderStyle = FormBorderStyle.Sizable;
            form.MaximizeBox = true;
            form.MinimizeBox = true;
            form.SizeGripStyle = SizeGripStyle.Show;
            Rectangle wa = Screen.FromControl(form).WorkingArea;
            // Example at Scale 1, with tabs 500 wide and a 300-wide preview: 220 + 500 + 320 =
            // 1040. That width is then capped at the working area minus 20.
            int preferred = Scaled(220) + settingsWidth + (previews.Length == 0 ? 0 : previewWidth + Scaled(20));
            form.Size = new Size(
                Math.Min(preferred, Math.Max(1, wa.Width - Scaled(20))),
                Math.Min(Scaled(740), Math.Max(1, wa.Height - Scaled(24))));
            form.MinimumSize = new Size(
                Math.Min(Scaled(640), Math.Max(1, wa.Width - Scaled(20))),
                Math.Min(Scaled(360), Math.Max(1, wa.Height - Scaled(24))));
            form.Location = new Point(
                wa.Left + Math.Max(0, (wa.Width - form.Width) / 2),
                wa.Top + Math.Max(0, (wa.Height - form.Height) / 2));
            form.ResumeLayout(false);
            // Both handlers are attached only after the initial sizing. The final Relayout call
            // places every control the first time.
            form.ClientSizeChanged += delegate
            {
                Relayout();
            };
            tabs.SelectedIndexChanged += delegate
            {
                Relayout();
            };
            Relayout();
        }

        public void Relayout()
        {
            if (!initialized || busy || form.IsDisposed)
            {
                return;
            }
            busy = true;
            try
            {
                int margin = Scaled(12), gap = Scaled(12), clientW = form.ClientSize.Width;
                // With more than one heading and a client width under 810 scaled pixels, the
                // headings stack. The header grows from 58 to 88, and every later heading moves to
                // a full-width row at y 51. With no headings, the header is only one margin high.
                bool stackedHeadings = headings.Length > 1 && clientW < Scaled(810);
                int headerH = headings.Length == 0 ? margin : Scaled(stackedHeadings ? 88 : 58);
                int footerH = Scaled(60);
                header.SetBounds(0, 0, clientW, headerH);
                // The footer sits at the bottom but never above the header, and the body fills the
                // space between them.
                footer.SetBounds(0, Math.Max(headerH, form.ClientSize.Height - footerH), clientW, footerH);
                body.SetBounds(0, headerH, clientW, Math.Max(1, footer.Top - headerH));
                if (headings.Length != 0)
                {
                    Control left = headings[0];
                    left.AutoSize = false;
                    left.SetBounds(margin, margin, Math.Max(1, stackedHeadings || headings.Length == 1 ? clientW - 2 * margin : Math.Min(Scaled(225), clientW - 2 * margin)), Scaled(34));
                    for (int i = 1; i < headings.Length; i++)
                    {
                        headings[i].SetBounds(stackedHeadings ? margin : Scaled(250), stackedHeadings ? Scaled(51) : margin, Math.Max(1, clientW - (stackedHeadings ? 2 * margin : Scaled(250) + margin)), Scaled(32));
                    }
                }
                // Buttons are placed right to left from the right margin and centered vertically
                // in the footer. Example: client width 800, margin 12, two 105-wide buttons and
                // gap 12 put the last at x 683 and the first at 566.
                int x = clientW - margin;
                for (int i = buttons.Length - 1; i >= 0; i--)
                {
                    Size preferred = buttonSizes[i];
                    x -= preferred.Width;
                    buttons[i].SetBounds(x, (footerH - preferred.Height) / 2, preferred.Width, preferred.Height);
                    x -= gap;
                }
                // The width offered to SideTabs is 38% of the client width clamped to 190–290
                // scaled pixels. The result is never below 190.
                int navW = Math.Max(Scaled(190), SideTabs.PreferredNavigationWidth(nav, Math.Max(Scaled(190), Math.Min(Scaled(290), clientW * 38 / 100))));
                int tabsX = margin + navW + gap;
                int availableW = Math.Max(Scaled(180), clientW - tabsX - margin);
                // Previews are hidden in three cases: the selected tab's text matches
                // StringTable.GetString316() ignoring case, there are no previews, or there is no
                // room for settingsWidth plus 285 scaled pixels plus the gap.
                bool previewVisible = !(tabs.SelectedTab is not null
                    && string.Equals(tabs.SelectedTab.Text, StringTable.GetString316(), StringComparison.OrdinalIgnoreCase))
                    && previews.Length != 0
                    && availableW >= settingsWidth + Scaled(285) + gap;
                // When a preview shows, the tabs take what is left after it but never less than
                // their original width.
                int tabsW = previewVisible ? Math.Max(settingsWidth, availableW - previewWidth - gap) : availableW;
                int contentW = tabsX + tabsW + (previewVisible ? previewWidth + gap : 0) + margin;
                // Only the width is set, so a narrow window scrolls the body horizontally but
                // never vertically.
                body.AutoScrollMinSize = new Size(contentW, 0);
                // Inside a scrolled panel, children are positioned in client coordinates. Adding
                // the zero-or-negative scroll offset keeps them at their logical places.
                Point scroll = body.AutoScrollPosition;
                int panelH = Math.Max(Scaled(100), body.ClientSize.Height - 2 * margin);
                nav.SetBounds(margin + scroll.X, margin + scroll.Y, navW, panelH);
                SideTabs.FitNavigation(nav);
                tabs.SetBounds(tabsX + scroll.X, margin + scroll.Y, tabsW, panelH);
                foreach (Control preview in previews)
                {
                    preview.Visible = previewVisible;
                }
                if (previewVisible)
                {
                    int previewX = tabsX + tabsW + gap;
                    int previewW = Math.Max(1, clientW - previewX - margin);
                    for (int i = 0; i < previews.Length; i++)
                    {
                        // A single preview fills the full height. With two or more, the first
                        // takes the top half and every later one gets the same lower-half bounds.
                        int y = margin + (i == 0 ? 0 : panelH / 2);
                        int h = previews.Length == 1 ? panelH : panelH / 2 - Scaled(6);
                        previews[i].SetBounds(previewX + scroll.X, y + scroll.Y, previewW, h);
                    }
                }
                nav.Invalidate();
                tabs.Invalidate();
            }
            finally
            {
                // Reset in finally so that an exception during layout does not leave busy set and
                // block every later Relayout.
                busy = false;
            }
        }
    }

    /// <summary>
    /// For each non-AutoSize Label, CheckBox, RadioButton or Button with text, measures the
    /// word-wrapped text height at the control's width. If that is taller, the control grows and
    /// the rows below it shift down. Original bounds decide which rows are below, so shifts from
    /// several growing controls add up.
    /// </summary>
    internal static void ArrangeTabPage(TabPage d)
    {
        Control[] controls = d.Controls.Cast<Control>().Where(g => g.Dock == DockStyle.None).OrderBy(g => g.Top).ThenBy(g => g.Left).ToArray();
        var original = controls.ToDictionary(g => g, g => g.Bounds);
        d.SuspendLayout();
        try
        {
            foreach (Control control in controls)
            {
                if (control is not (Label or CheckBox or RadioButton or Button) || string.IsNullOrEmpty(control.Text) || control.AutoSize)
                {
                    continue;
                }
                // Check boxes and radio buttons reserve room for their glyph, at least 24 pixels.
                // Buttons reserve 14 and labels 4.
                int horizontalPadding = control is CheckBox or RadioButton ? Math.Max(24, control.Font.Height + 9) : control is Button ? 14 : 4;
                int requiredHeight = TextRenderer.MeasureText(control.Text, control.Font, new Size(Math.Max(1, control.Width - horizontalPadding), int.MaxValue), TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl).Height + (control is Button ? 10 : 5);
                int delta = requiredHeight - control.Height;
                if (delta <= 0)
                {
                    continue;
                }
                control.Height = requiredHeight;
                Rectangle row = original[control];
                // Finds the nearest row starting at or below this control's original bottom,
                // within 2 pixels. When there is none it is int.MaxValue and nothing shifts.
                // Example: a label at 20–43 grows by 15, so controls at top 45 and 80 move down 15
                // while one beside it at top 20 stays.
                int minimumControlTop = controls
                    .Where(g => original[g].Top >= row.Bottom - 2 && g != control)
                    .Select(g => original[g].Top)
                    .DefaultIfEmpty(int.MaxValue)
                    .Min();
                foreach (Control other in controls)
                {
                    if (other == control || original[other].Top < minimumControlTop)
                    {
                        continue;
                    }
                    other.Top += delta;
                }
            }
            if (controls.Length != 0)
            {
                d.AutoScroll = true;
                // Uses an unscaled 18-pixel margin. Initialize overwrites this for the pages it
                // handles.
                d.AutoScrollMinSize = new Size(controls.Max(g => g.Right) + 18, controls.Max(g => g.Bottom) + 18);
            }
        }
        finally
        {
            d.ResumeLayout(false);
        }
    }
}
