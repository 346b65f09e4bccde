/*
 * Reflows a tab control's controls to the current client width, starting each time from their
 * authored bounds. TabLayoutManager snapshots those bounds once, then on each new width lets
 * TabAccordion handle a page or falls back to LayoutRows, which walks controls in authored reading
 * order, pairs NumericUpDowns with labels using LayoutMetrics' columns, and wraps other rows left
 * to right.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App.FieldReset;

internal static class LayoutMetrics
{
    /// <summary>
    /// Below 580 px the layout switches to one stacked column; 18 px margins on each side give the
    /// content width, never below 60.
    /// </summary>
    internal static bool IsCompact(int clientWidth) => clientWidth < 580;

    internal static int ContentWidth(int clientWidth) => Math.Max(60, clientWidth - 36);

    /// <summary>
    /// Returns label x, y offset, width, height, input x, y offset, width, height, then row height.
    /// At width 800: input 175 at x 607, label width 577.
    /// </summary>
    internal static int[] ComputeColumns(int clientWidth, int labelHeight, int inputHeight)
    {
        int content = ContentWidth(clientWidth);
        int input = Math.Min(175, content / 3);
        // Compact: the input sits below the label, 4 px apart.
        if (IsCompact(clientWidth)) return new[] { 18, 0, content, labelHeight, 18, labelHeight + 4, Math.Min(175, content), inputHeight, labelHeight + 4 + inputHeight };
        int splitInputLeft = clientWidth - 18 - input;
        return new[] { 18, 0, splitInputLeft - 30, labelHeight, splitInputLeft, 0, input, inputHeight, Math.Max(labelHeight, inputHeight) };
    }
}

internal sealed class TabLayoutManager
{
    /// <summary>
    /// Rectangle is a value type, so these authored bounds stay unchanged when controls are later
    /// moved.
    /// </summary>
    private readonly Dictionary<TabPage, Dictionary<Control, Rectangle>> pages = new();
    private int lastWidth = -1;

    internal TabLayoutManager(TabControl tabs)
    {
        foreach (TabPage page in tabs.TabPages) pages[page] = page.Controls.Cast<Control>().Where(q => q.Dock == DockStyle.None).ToDictionary(q => q, q => q.Bounds);
    }

    internal void ApplyWidth(int clientWidth)
    {
        // Repeating a width does nothing; each page tries TabAccordion first.
        if (clientWidth == lastWidth) return;
        lastWidth = clientWidth;
        foreach (KeyValuePair<TabPage, Dictionary<Control, Rectangle>> page in pages)
            if (!TabAccordion.Relayout(page.Key, clientWidth)) LayoutRows(page.Key, page.Value, clientWidth);
    }

    private static int Wrapped(Control control, int width, int minimumHeight)
    {
        // Only text-bearing controls grow to fit wrapped text; 24 px allows for the check box
        // glyph.
        if (control is not (Label or CheckBox or Button)) return minimumHeight;
        Size s = TextRenderer.MeasureText(control.Text, control.Font, new Size(Math.Max(20, width - (control is CheckBox ? 24 : 6)), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        return Math.Max(minimumHeight, s.Height + 6);
    }

    internal static void LayoutRows(ScrollableControl panel, Dictionary<Control, Rectangle> original, int clientWidth)
    {
        int content = LayoutMetrics.ContentWidth(clientWidth);
        int top = 12;
        int prior = 0;
        var done = new HashSet<Control>();
        panel.SuspendLayout();
        try
        {
            panel.AutoScrollPosition = Point.Empty;
            // Controls are taken top then left; done keeps each control placed once.
            foreach (Control c in original.Keys.OrderBy(q => original[q].Top).ThenBy(q => original[q].Left))
            {
                if (done.Contains(c) || c.IsDisposed) continue;
                Rectangle row = original[c];
                NumericUpDown? number = c as NumericUpDown;
                Control? label = null;
                // Pairs a label whose authored top lies 1 to 7 px below the number's top.
                if (number is not null) label = original.Keys.OfType<Label>().FirstOrDefault(q => !done.Contains(q) && Math.Abs(original[q].Top - row.Top - 4) <= 3);
                else if (c is Label)
                {
                    // A label can be authored either beside its NumericUpDown
                    // or immediately above it. Adopt either nearby number
                    // rather than overlapping it in the one-column layout.
                    number = original.Keys.OfType<NumericUpDown>().FirstOrDefault(q => !done.Contains(q) && Math.Abs(row.Top - original[q].Top - 4) <= 3);
                    if (number is not null) { label = c; row = original[number]; }
                }
                // The authored gap since the previous row is kept but clamped to 6–18 px.
                top += Math.Max(6, Math.Min(18, row.Top - prior));
                int last;
                if (number is not null && label is not null)
                {
                    // Mirrors ComputeColumns' label width so text wraps to the column it gets.
                    int labelWidth = LayoutMetrics.IsCompact(clientWidth) ? content : clientWidth - 18 - Math.Min(175, content / 3) - 30;
                    int labelHeight = Wrapped(label, labelWidth, label.Font.Height + 6);
                    int[] layout = LayoutMetrics.ComputeColumns(clientWidth, labelHeight, original[number].Height);
                    label.SetBounds(layout[0], top + layout[1], layout[2], layout[3]);
                    number.SetBounds(layout[4], top + layout[5], layout[6], layout[7]);
                    top += layout[8];
                    done.Add(label); done.Add(number); prior = Math.Max(original[label].Bottom, original[number].Bottom);
                }
                else
                {
                    // Controls within 8 px of this row's top share it; the current control always
                    // qualifies.
                    var controls = original.Keys.Where(q => !done.Contains(q) && Math.Abs(original[q].Top - row.Top) < 8).OrderBy(q => original[q].Left).ToList();
                    int x = 18, yTop = top, yBottom = top;
                    foreach (Control related in controls)
                    {
                        Rectangle rr = original[related];
                        // A lone non-button stretches across the content width; others keep their
                        // width, capped at it.
                        int wanted = related is Button ? Math.Min(rr.Width, content) : controls.Count == 1 ? content : Math.Min(rr.Width, content);
                        int height = Wrapped(related, wanted, rr.Height);
                        // Wraps to a new line only when something is already on this one.
                        if (x + wanted > clientWidth - 18 && x > 18) { x = 18; yTop = yBottom + 6; }
                        related.SetBounds(x, yTop, wanted, height);
                        // The dropdown widens to the widest item text plus 35 px.
                        if (related is ComboBox combo) combo.DropDownWidth = Math.Max(wanted, combo.Items.Cast<object>().Select(q => TextRenderer.MeasureText(Convert.ToString(q), combo.Font).Width + 35).DefaultIfEmpty(wanted).Max());
                        yBottom = Math.Max(yBottom, related.Bottom);
                        x += wanted + 8; done.Add(related);
                    }
                    top = yBottom;
                    // prior keeps the authored bottom so the next gap measures authored spacing.
                    last = controls.Max(q => original[q].Bottom);
                    prior = last;
                }
            }
            panel.AutoScroll = true;
            // Adds an 18 px bottom margin to the scroll extent; horizontal scrolling is turned
            // off.
            panel.AutoScrollMinSize = new Size(0, top + 18);
            panel.HorizontalScroll.Enabled = false; panel.HorizontalScroll.Visible = false;
        }
        finally { panel.ResumeLayout(true); }
    }
}
