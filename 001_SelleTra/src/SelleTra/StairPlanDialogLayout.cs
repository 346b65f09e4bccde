/*
 * Rearranges a dialog that holds a TabControl and a category ListBox (AccessibleName
 * "StairPlanCategoryNavigation") into header, body and footer panels. The navigation list, the tab
 * control and a preview pane sit side by side in the body. A static dictionary keeps one
 * FormLayout per form. Apply registers it to initialize on Load, ApplyNow initializes it at once,
 * and both remove the entry when the form is disposed. InitializeLayout scales every bound once by
 * the DPI factor, sorts the top-level controls into headings, footer buttons and previews by their
 * position relative to the tab control, and moves them into the panels. Relayout then recomputes
 * all bounds on every resize or tab change. LayoutTabPage is a separate helper that grows wrapped
 * text controls on a page and pushes the rows below them down.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.FieldReset;
using Licensing;

namespace SelleTra;

/// <summary>
/// Implements the shared Stair and Plan-to-Includes browsing layout: category navigation,
/// a scrollable settings pane, a screenshot/guidance pane, and action buttons that stay
/// visible when the form is resized.
/// </summary>
public static class StairPlanDialogLayout
{
    /// <summary>
    /// Keyed by form instance. Forms that were never registered get the fallbacks below: scale 1
    /// and a refresh that does nothing.
    /// </summary>
    private static readonly Dictionary<Form, FormLayout> Layouts = new Dictionary<Form, FormLayout>();

    /// <summary>
    /// Scale stays 1f until InitializeLayout has measured the DPI, so this also returns 1 before
    /// initialization.
    /// </summary>
    public static float ScaleOf(Form form) => Layouts.TryGetValue(form, out var layout) ? layout.Scale : 1f;
    public static void Refresh(Form form)
    {
        if (Layouts.TryGetValue(form, out var layout)) layout.Relayout();
    }

    /// <summary>
    /// Builds the layout immediately and leaves AutoScaleMode untouched. A repeat call skips
    /// registration, but the buffering helper still runs each time.
    /// </summary>
    public static void ApplyNow(Form form)
    {
        DoubleBufferingHelper.AttachBufferedHandlers(form);
        if (Layouts.ContainsKey(form)) return;
        var layout = new FormLayout(form);
        Layouts.Add(form, layout);
        form.Disposed += (_, _) => Layouts.Remove(form);
        layout.InitializeLayout();
    }

    public static void Apply(Form form)
    {
        DoubleBufferingHelper.AttachBufferedHandlers(form);
        if (Layouts.ContainsKey(form)) return;
        // Keep Windows DPI scaling in the real client size. Automatic font scaling makes the
        // child-dialog proportions unpredictable.
        form.AutoScaleMode = AutoScaleMode.None;
        var layout = new FormLayout(form);
        Layouts.Add(form, layout);
        // If the form has no tab control or no navigation list, InitializeLayout returns without
        // marking itself initialized, so later Relayout calls do nothing.
        form.Load += (_, _) => layout.InitializeLayout();
        form.Disposed += (_, _) => Layouts.Remove(form);
    }

    /// <summary>
    /// Prevents retained dialog bounds on large monitors and small laptop displays.
    /// </summary>
    public static void FitWindow(Form form)
    {
        form.MaximumSize = Size.Empty;
        form.FormBorderStyle = FormBorderStyle.Sizable;
        form.MaximizeBox = true; form.MinimizeBox = true;
        var work = Screen.FromControl(form).WorkingArea;
        form.MinimumSize = new Size(Math.Min(640, work.Width), Math.Min(360, work.Height));
        // Shrinks the form to at most the working area minus 20 and centres it. Example: working
        // area 1366x728 and form 1500x900 give 1346x708, placed 10 px from the left edge.
        form.Size = new Size(Math.Min(form.Width, Math.Max(1, work.Width - 20)), Math.Min(form.Height, Math.Max(1, work.Height - 20)));
        form.Location = new Point(work.Left + Math.Max(0, (work.Width - form.Width) / 2), work.Top + Math.Max(0, (work.Height - form.Height) / 2));
    }

    internal static void LayoutTabPage(TabPage page)
    {
        // Only undocked controls are handled, ordered top-to-bottom and then left-to-right, so
        // growth is applied in reading order.
        Control[] controls = page.Controls.Cast<Control>().Where(c => c.Dock == DockStyle.None)
            .OrderBy(c => c.Top).ThenBy(c => c.Left).ToArray();
        // Row tests use these original bounds, so shifts made for earlier controls do not change
        // which controls count as lying below.
        var original = controls.ToDictionary(c => c, c => c.Bounds);
        page.SuspendLayout();
        try
        {
            foreach (Control control in controls)
            {
                if (control is Label or CheckBox or RadioButton or Button
                    && !string.IsNullOrEmpty(control.Text) && !control.AutoSize)
                {
                    // The reserved margin leaves room for the check glyph (at least 24 px), button
                    // padding (14) or label padding (4) when measuring the wrap width.
                    int margin = control is CheckBox or RadioButton ? Math.Max(24, control.Font.Height + 9)
                        : control is Button ? 14 : 4;
                    // Example: a label 20 high whose wrapped text measures 34 becomes 39 high (34
                    // + 5), so growth is 19.
                    int height = TextRenderer.MeasureText(control.Text, control.Font,
                        new Size(Math.Max(1, control.Width - margin), int.MaxValue),
                        TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.LeftAndRightPadding).Height
                        + (control is Button ? 10 : 5);
                    int growth = height - control.Height;
                    // Controls never shrink here.
                    if (growth <= 0) continue;
                    control.Height = height;
                    var row = original[control];
                    // The next row starts at the smallest original top among other controls that
                    // begin at or below this control's original bottom, with 2 px tolerance. When
                    // there is none, the value is int.MaxValue and nothing moves.
                    int rowBottom = controls.Where(c => original[c].Top >= row.Bottom - 2 && c != control)
                        .Select(c => original[c].Top).DefaultIfEmpty(int.MaxValue).Min();
                    foreach (Control other in controls)
                        if (other != control && original[other].Top >= rowBottom) other.Top += growth;
                }
            }
            if (controls.Length != 0)
            {
                page.AutoScroll = true;
                // The scroll extent comes from the final bounds plus an 18 px margin.
                page.AutoScrollMinSize = new Size(controls.Max(c => c.Right) + 18, controls.Max(c => c.Bottom) + 18);
            }
        }
        finally { page.ResumeLayout(false); }
    }

    private sealed class FormLayout
    {
        private readonly Form form;
        private TabControl? tabs;
        private ListBox? nav;
        private Panel? header, body, footer;
        /// <summary>
        /// These arrays are filled by InitializeLayout. buttonSizes runs parallel to buttons, index
        /// for index.
        /// </summary>
        private Control[] headings = [];
        private Control[] previews = [];
        private Panel? previewPane;
        private Button[] buttons = [];
        private Size[] buttonSizes = [];
        private int settingsWidth, previewWidth;
        private bool initialized;
        /// <summary>
        /// Set while Relayout runs, so a Relayout reached again through events raised during it
        /// returns at once.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Rounds up. At Scale 1.25, Scaled(12) is 15 and Scaled(105) is 132.
        /// </summary>
        private int Scaled(int value) => (int)Math.Ceiling(value * Scale);
        /// <summary>
        /// Holds the original bounds of the controls on the "Baluster positions" and "Stair
        /// Details" pages. responsiveWidths records the last width those rows were laid out for.
        /// </summary>
        private readonly Dictionary<TabPage, Dictionary<Control, Rectangle>> responsivePages = new();
        private readonly Dictionary<TabPage, int> responsiveWidths = new();
        /// <summary>
        /// Ensures each nested tab control gets its handlers only once.
        /// </summary>
        private readonly HashSet<TabControl> watchedTabs = new();
        /// <summary>
        /// Holds the PictureBoxes taken out of each page and moved into the shared preview pane.
        /// </summary>
        private readonly Dictionary<TabPage, Control[]> pagePreviews = new();
        public float Scale = 1f;
        public FormLayout(Form form) => this.form = form;

        /// <summary>
        /// Recursive depth-first walk that yields each parent before its descendants.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control descendant in All(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Snapshots all bounds first, then clears anchors and docks so resizing a parent cannot
        /// move its children. It sets the scaled bounds and restores anchor and dock in reverse
        /// order, descendants before ancestors. Example at factor 1.5: bounds (10,20,100,30) become
        /// (15,30,150,45).
        /// </summary>
        private static void ApplyWindowsDpi(Control root, float factor)
        {
            Control[] controls = All(root).ToArray();
            var bounds = controls.ToDictionary(c => c, c => c.Bounds);
            var anchors = controls.ToDictionary(c => c, c => c.Anchor);
            var docks = controls.ToDictionary(c => c, c => c.Dock);
            root.SuspendLayout();
            foreach (Control control in controls)
            {
                control.SuspendLayout();
                if (control is ContainerControl container) container.AutoScaleMode = AutoScaleMode.None;
                control.Anchor = AnchorStyles.Left | AnchorStyles.Top;
                control.Dock = DockStyle.None;
            }
            foreach (Control control in controls)
            {
                var r = bounds[control];
                control.SetBounds((int)Math.Round(r.X * factor), (int)Math.Round(r.Y * factor),
                    (int)Math.Round(r.Width * factor), (int)Math.Round(r.Height * factor));
            }
            foreach (Control control in Enumerable.Reverse(controls))
            {
                control.Anchor = anchors[control];
                control.Dock = docks[control];
                control.ResumeLayout(false);
            }
            root.ResumeLayout(false);
        }

        public void InitializeLayout()
        {
            // initialized is set only after both controls are found, so a failed attempt can be
            // retried.
            if (initialized || form.IsDisposed) return;
            tabs = form.Controls.OfType<TabControl>().FirstOrDefault();
            nav = form.Controls.OfType<ListBox>().FirstOrDefault(l => l.AccessibleName == "StairPlanCategoryNavigation");
            if (tabs is null || nav is null) return;
            initialized = true;
            FormTabPictures.ApplyIncrements(form);

            // The factor is never below 1. At 144 DPI it is 1.5.
            using (var g = form.CreateGraphics()) Scale = Math.Max(1f, g.DpiX / 96f);
            ApplyWindowsDpi(form, Scale);

            var originalControls = form.Controls.Cast<Control>().ToArray();
            int tabTop = tabs.Top;
            // Buttons at or below the tab control's bottom, less 12 scaled, go to the footer. They
            // are sorted left to right because Relayout places them from the right edge.
            buttons = originalControls.OfType<Button>().Where(b => b.Top >= tabs.Bottom - Scaled(12)).OrderBy(b => b.Left).ToArray();
            buttonSizes = buttons.Select(b => new Size(Math.Max(Scaled(105), b.Width), Math.Max(Scaled(36), b.Height))).ToArray();
            // Headings are the remaining controls above the tab top. Everything else left over
            // becomes a form-level preview, ordered by top.
            headings = originalControls.Where(c => c != tabs && c != nav && !buttons.Contains(c as Button) && c.Top < tabTop).OrderBy(c => c.Left).ToArray();
            previews = originalControls.Where(c => c != tabs && c != nav && !buttons.Contains(c as Button) && !headings.Contains(c)).OrderBy(c => c.Top).ToArray();
            settingsWidth = tabs.Width;
            // The preview column is at least 320 scaled wide, or 360 scaled when there are no
            // previews.
            previewWidth = Math.Max(Scaled(320), previews.Select(c => c.Width).DefaultIfEmpty(Scaled(360)).Max());

            header = new Panel { Name = "StairPlanBrowserHeader", BackColor = form.BackColor };
            body = new Panel { Name = "StairPlanBrowserBody", BackColor = form.BackColor, AutoScroll = true };
            footer = new Panel { Name = "StairPlanBrowserFooter", BackColor = form.BackColor };
            form.SuspendLayout();
            foreach (Control control in originalControls) control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            form.Controls.AddRange([header, body, footer]);
            foreach (Control control in headings) header.Controls.Add(control);
            foreach (Button button in buttons) footer.Controls.Add(button);
            body.Controls.Add(nav);
            body.Controls.Add(tabs);
            previewPane = new Panel { Name = "StairPlanBrowserPreviewPane", BackColor = form.BackColor };
            body.Controls.Add(previewPane);
            foreach (Control preview in previews) previewPane.Controls.Add(preview);
            // Must run after previewPane exists, because it moves page pictures into that pane.
            AttachPreviewTabs(tabs);
            tabs.Dock = DockStyle.None;
            foreach (TabPage page in tabs.TabPages)
            {
                StairDialogLayout.ArrangeTabPage(page);
                // These two pages keep their original bounds so Relayout can reflow their rows
                // with TabLayoutManager.
                if (page.Text.Equals("Baluster positions", StringComparison.OrdinalIgnoreCase)
                    || page.Text.Equals("Stair Details", StringComparison.OrdinalIgnoreCase))
                    responsivePages[page] = page.Controls.Cast<Control>().Where(c => c.Dock == DockStyle.None).ToDictionary(c => c, c => c.Bounds);
                page.AutoScroll = true;
                int width = page.Controls.Cast<Control>().Where(c => c.Dock == DockStyle.None).Select(c => c.Right).DefaultIfEmpty(0).Max();
                int height = page.Controls.Cast<Control>().Where(c => c.Dock == DockStyle.None).Select(c => c.Bottom).DefaultIfEmpty(0).Max();
                // The scroll extent is the controls' extent plus 18 scaled, or zero when the page
                // has no undocked controls.
                page.AutoScrollMinSize = new Size(width == 0 ? 0 : width + Scaled(18), height == 0 ? 0 : height + Scaled(18));
            }
            nav.ItemHeight = Math.Max(Scaled(44), nav.ItemHeight);
            form.MinimumSize = Size.Empty;
            form.MaximumSize = Size.Empty;
            form.FormBorderStyle = FormBorderStyle.Sizable;
            form.MaximizeBox = true; form.MinimizeBox = true; form.SizeGripStyle = SizeGripStyle.Show;
            var work = Screen.FromControl(form).WorkingArea;
            // Example at Scale 1: tabs 500 wide and a preview of 360 give 310 + 500 + 380 = 1190.
            // On a 1366x728 working area the form becomes 1190x704.
            int idealWidth = Scaled(310) + settingsWidth + (previews.Length > 0 || pagePreviews.Count > 0 ? previewWidth + Scaled(20) : 0);
            form.Size = new Size(Math.Min(idealWidth, Math.Max(1, work.Width - Scaled(20))), Math.Min(Scaled(740), Math.Max(1, work.Height - Scaled(24))));
            form.MinimumSize = new Size(Math.Min(Scaled(640), Math.Max(1, work.Width - Scaled(20))), Math.Min(Scaled(360), Math.Max(1, work.Height - Scaled(24))));
            form.Location = new Point(work.Left + Math.Max(0, (work.Width - form.Width) / 2), work.Top + Math.Max(0, (work.Height - form.Height) / 2));
            form.ResumeLayout(false);
            // These handlers are attached after the initial sizing, and the explicit Relayout call
            // below gives the first arrangement.
            form.ClientSizeChanged += (_, _) => Relayout();
            tabs.SelectedIndexChanged += (_, _) => Relayout();
            Relayout();
        }

        private void AttachPreviewTabs(Control scope)
        {
            // The pages are copied to an array first because pictures are moved out of the tree
            // being walked. The two responsive pages are skipped.
            foreach (TabPage page in All(scope).OfType<TabPage>().ToArray())
            {
                if (pagePreviews.ContainsKey(page)
                    || page.Text.Equals("Baluster positions", StringComparison.OrdinalIgnoreCase)
                    || page.Text.Equals("Stair Details", StringComparison.OrdinalIgnoreCase)) continue;
                // Only pictures whose nearest TabPage ancestor is this page are taken, so pictures
                // inside a nested page belong to that nested page.
                Control[] pagePreview = All(page).OfType<PictureBox>().Where(v => SelectedPage(v) == page).Cast<Control>().ToArray();
                if (pagePreview.Length > 0)
                {
                    pagePreviews[page] = pagePreview;
                    // Move active page previews into the shared guidance pane so the settings pane can scroll.
                    foreach (Control pagePreviewControl in pagePreview)
                    {
                        pagePreviewControl.Dock = DockStyle.None;
                        pagePreviewControl.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                        previewPane!.Controls.Add(pagePreviewControl);
                    }
                }
            }
            foreach (TabControl nested in All(scope).OfType<TabControl>())
                if (watchedTabs.Add(nested)) { nested.SelectedIndexChanged += (_, _) => Relayout(); nested.ControlAdded += (_, _) => { AttachPreviewTabs(nested); Relayout(); }; }
        }

        /// <summary>
        /// Returns the nearest TabPage ancestor, or null when there is none.
        /// </summary>
        private static TabPage? SelectedPage(Control control)
        {
            for (Control? parent = control.Parent; parent is not null; parent = parent.Parent)
                if (parent is TabPage page) return page;
            return null;
        }

        /// <summary>
        /// The innermost selected page that has previews wins. Nested calls pass false, so only the
        /// top level falls back to the first stored page previews, and only when the form has no
        /// previews of its own.
        /// </summary>
        private Control[] CurrentPreview(TabControl selector, bool fallback = true)
        {
            TabPage? selected = selector.SelectedTab;
            if (selected is null) return [];
            foreach (TabControl nested in All(selected).OfType<TabControl>())
            {
                Control[] result = CurrentPreview(nested, false);
                if (result.Length > 0) return result;
            }
            return pagePreviews.TryGetValue(selected, out Control[]? pagePreview) ? pagePreview
                : fallback && previews.Length == 0 ? pagePreviews.Values.FirstOrDefault() ?? [] : [];
        }

        public void Relayout()
        {
            if (!initialized || busy || form.IsDisposed) return;
            busy = true;
            try
            {
                int pad = Scaled(12), gap = Scaled(12);
                int width = form.ClientSize.Width;
                // Headings stack onto two lines when there is more than one heading and the client
                // width is below 810 scaled.
                bool stackedHeader = headings.Length > 1 && width < Scaled(810);
                int headerHeight = headings.Length == 0 ? pad : Scaled(stackedHeader ? 88 : 58);
                int footerHeight = Scaled(60);
                header!.SetBounds(0, 0, width, headerHeight);
                // The footer is kept from rising above the header's bottom.
                footer!.SetBounds(0, Math.Max(headerHeight, form.ClientSize.Height - footerHeight), width, footerHeight);
                body!.SetBounds(0, headerHeight, width, Math.Max(1, footer.Top - headerHeight));
                if (headings.Length > 0)
                {
                    Control title = headings[0];
                    title.AutoSize = false;
                    // The title spans the full width when the headings are stacked or it is the
                    // only heading. Otherwise it takes at most 225 scaled, and the other headings
                    // start at 250 scaled.
                    title.SetBounds(pad, pad, Math.Max(1, stackedHeader || headings.Length == 1 ? width - 2 * pad : Math.Min(Scaled(225), width - 2 * pad)), Scaled(34));
                    for (int i = 1; i < headings.Length; i++)
                        headings[i].SetBounds(stackedHeader ? pad : Scaled(250), stackedHeader ? Scaled(51) : pad, Math.Max(1, width - (stackedHeader ? 2 * pad : Scaled(250) + pad)), Scaled(32));
                }
                int right = width - pad;
                // Example at Scale 1, width 800, with two 105-wide buttons: the last is placed at
                // x 683, then the first at 566. Both are centred vertically in the footer.
                for (int i = buttons.Length - 1; i >= 0; i--)
                {
                    Size bs = buttonSizes[i];
                    right -= bs.Width;
                    buttons[i].SetBounds(right, (footerHeight - bs.Height) / 2, bs.Width, bs.Height);
                    right -= gap;
                }
                // The two responsive pages hide the preview pane and use its width for their rows.
                bool stackedPreview = tabs!.SelectedTab is not null
                    && (tabs.SelectedTab.Text.Equals("Baluster positions", StringComparison.OrdinalIgnoreCase)
                        || tabs.SelectedTab.Text.Equals("Stair Details", StringComparison.OrdinalIgnoreCase));
                Control[] currentPreview = CurrentPreview(tabs);
                bool showPreview = !stackedPreview && (currentPreview.Length > 0 || previews.Length > 0);
                var dims = PageLayoutCalculator.CalculateLayout(width, Scale, previewWidth, showPreview);
                int nav2 = dims.Nav, left = dims.Left, preview = dims.Preview, page = dims.Page;
                body.AutoScrollMinSize = Size.Empty;
                // The visible height is at least 100 scaled.
                int bodyVisible = Math.Max(Scaled(100), body.ClientSize.Height - pad * 2);
                nav!.SetBounds(pad, pad, nav2, bodyVisible);
                SideTabs.FitNavigation(nav);
                tabs.SetBounds(left, pad, page, bodyVisible);
                if (tabs.SelectedTab is TabPage active && responsivePages.TryGetValue(active, out Dictionary<Control, Rectangle>? pageBounds))
                {
                    // The width is at least 80, after subtracting a vertical scrollbar and 4 px of
                    // slack.
                    int contentWidth = Math.Max(80, Math.Min(active.ClientSize.Width, tabs.ClientSize.Width - 8) - SystemInformation.VerticalScrollBarWidth - 4);
                    // Rows are reflowed only when the content width changes.
                    if (!responsiveWidths.TryGetValue(active, out int previousWidth) || previousWidth != contentWidth)
                    {
                        responsiveWidths[active] = contentWidth;
                        Point position = active.AutoScrollPosition;
                        TabLayoutManager.LayoutRows(active, pageBounds, contentWidth);
                        // The getter returns negative offsets and the setter takes positive ones,
                        // hence the negation. Horizontal scroll resets to 0.
                        active.AutoScrollPosition = new Point(0, -position.Y);
                    }
                }
                // Every preview is hidden first, and only the chosen set is shown again below.
                foreach (object control in previewPane!.Controls) ((Control)control).Visible = false;
                previewPane.Visible = showPreview;
                if (showPreview)
                {
                    previewPane.SetBounds(left + page + gap, pad, preview, bodyVisible);
                    // When the page has its own pictures, the form-level text controls are
                    // appended to them. Otherwise all form-level previews are shown.
                    var allPreviews = new List<Control>(currentPreview.Length > 0 ? currentPreview : previews);
                    if (currentPreview.Length > 0) allPreviews.AddRange(previews.Where(c => c is RichTextBox or Label));
                    int textCount = allPreviews.Count(c => c is RichTextBox or Label);
                    int pictureCount = Math.Max(1, allPreviews.Count - textCount);
                    // Example: bodyVisible 600 at Scale 1 with one label and two pictures. The
                    // label gets 150, and each picture gets (600 − 150 − 24) / 2 = 213.
                    int textHeight = textCount == 0 ? 0 : Math.Min(Scaled(150), bodyVisible / 3);
                    int y = 0;
                    foreach (Control vis in allPreviews)
                    {
                        int height = vis is RichTextBox or Label ? textHeight / Math.Max(1, textCount)
                            : Math.Max(1, (bodyVisible - textHeight - gap * Math.Max(0, allPreviews.Count - 1)) / pictureCount);
                        vis.SetBounds(0, y, preview, height);
                        vis.Visible = true;
                        y += height + gap;
                    }
                }
                nav.Invalidate(); tabs.Invalidate();
            }
            finally { busy = false; }
        }
    }
}
