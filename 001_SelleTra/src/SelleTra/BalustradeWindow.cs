/*
 * Makes the balustrade editor form resizable and, when it loads, derives every size from the form
 * font, clamps the window to the screen working area, turns the tab control into side navigation
 * and lays out tabs, sketch panel, status label, live check box and both buttons from the bottom
 * edge upward. One layout closure reruns on every form resize and every status text change, so a
 * longer status message pushes the sketch and the tab pages up. Each tab page gets auto-scroll
 * sized to its arranged controls. Enable has to run before the form loads, because all sizing
 * happens in its Load handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SelleTra;

/// <summary>Provides uniform balustrade-editor window sizing and control anchoring.</summary>
public static class BalustradeWindow
{
  /// <summary>Sizes, arranges and scrolls the balustrade editor.</summary>
  public static void Enable(
    Form form,TabControl tabs,Panel sketch,
    Label status,CheckBox live,Button apply,
    Button cancel)
  {
    Licensing.DoubleBufferingHelper.AttachBufferedHandlers(form);
    form.FormBorderStyle=
      FormBorderStyle.Sizable;
    form.MaximizeBox=true;
    form.SizeGripStyle=SizeGripStyle.Show;
    form.Load+=(_,_)=>
    {
      // Scale is relative to a 15-pixel font height and never below 1: a font height of 20 gives
      // 1.333, so px(800) becomes 1067, while smaller fonts keep the base sizes.
      double scale=Math.Max(1,
        form.Font.Height/
        15.0);
      Func<int,int> px=value=>
        (int)Math.Ceiling(value*scale);
      Rectangle work=Screen.FromControl(form).
        WorkingArea;
      // Clearing MaximumSize keeps an older limit from capping the scaled minimum and the screen
      // clamp below.
      form.MaximumSize=Size.Empty;
      form.MinimumSize=new(
        Math.Min(px(800),work.Width),
        Math.Min(px(600),work.Height));
      // Keeps the current size but leaves 20 and 30 scaled pixels of the working area free.
      form.Size=new(
        Math.Min(form.Width,
          work.Width-px(20)),
        Math.Min(form.Height,
          work.Height-px(30)));

      SideTabs.Attach(
        tabs,px(220),false);
      // First throws InvalidOperationException when no direct child ListBox carries that
      // accessible name.
      ListBox nav=form.Controls.
        OfType<ListBox>().First(d=>
          d.AccessibleName==
          UiText.StringTable.abj());
      SideTabs.FitNavigation(nav);
      foreach(TabPage page in
        tabs.TabPages)
      {
        StairDialogLayout.ArrangeTabPage(
          page);
        // Edges are collected after arranging, so the scroll area reaches the farthest control
        // plus an 18-pixel scaled margin.
        List<Point> bounds=[.. page.Controls.
          Cast<Control>().
          Select(d=>new Point(d.Right,
            d.Bottom))];
        page.AutoScroll=true;
        // Pages without controls keep their default scroll size, since Max throws on an empty
        // list.
        if(bounds.Count>0)
          page.AutoScrollMinSize=new(
            bounds.Max(
              d=>d.X)+px(18),
            bounds.Max(
              d=>d.Y)+px(18));
      }

      // Re-entry guard: an arrange started while one is running returns at once, and the finally
      // block always clears the flag.
      bool arranging=false;
      Action arrange=null;
      arrange=()=>
      {
        if(arranging||form.IsDisposed)
          return;
        arranging=true;
        try
        {
          // total never drops below 400 scaled pixels, so at very narrow client widths the
          // full-width controls extend past the right edge.
          int margin=px(12),
            total=Math.Max(px(400),
              form.ClientSize.Width-
              2*margin),
            row=px(34),
            wide=px(110),
            tabHeight=
              form.ClientSize.Height-
              margin-row;
          cancel.SetBounds(
            form.ClientSize.Width-
              margin-wide,
            tabHeight,wide,row);
          apply.SetBounds(
            cancel.Left-px(12)-wide,
            tabHeight,wide,row);
          live.SetBounds(
            margin,
            tabHeight,
            Math.Max(px(180),
              apply.Left-2*margin),
            row);
          // Status height follows the text wrapped at the full width plus 8 pixels of padding, at
          // least 42 scaled pixels; this is why TextChanged reruns the layout.
          int statusHeight=Math.Max(
            px(42),
            TextRenderer.MeasureText(
              status.Text,
              status.Font,
              new(total,
                int.MaxValue),
              TextFormatFlags.WordBreak|
              TextFormatFlags.NoPrefix).
              Height+px(8));
          status.SetBounds(
            margin,
            tabHeight-px(8)-statusHeight,
            total,statusHeight);
          // The sketch is 65 scaled pixels tall when the client area is under 700 scaled pixels
          // high, and 105 otherwise.
          int sketchHeight=px(
            form.ClientSize.Height<
             px(700)?65:105);
          sketch.SetBounds(
            margin,
            status.Top-px(8)-sketchHeight,
            total,sketchHeight);
          // The navigation list is 212 wide inside a 220-pixel column and the tabs start after
          // that column; page height fills the space above the sketch, but not less than 140.
          int tabTop=margin,
            pageHeight=Math.Max(px(140),
              sketch.Top-2*margin),
            navWidth=px(212);
          nav.SetBounds(
            margin,tabTop,navWidth,
            pageHeight);
          tabs.SetBounds(
            margin+px(220),
            tabTop,
            Math.Max(px(100),
              total-px(220)),pageHeight);
        }finally{arranging=false;}
      };
      form.Resize+=(_,_)=>
        arrange();
      status.TextChanged+=(_,_)=>
        arrange();
      arrange();
    // Centers the window in the working area after the first layout, pinned to the left or top
    // edge when it is larger than the area.
    form.Location=new(
      work.Left+
      Math.Max(
        0,
        (work.Width-
          form.Width)/2),
      work.Top+
      Math.Max(
        0,
        (work.Height-
          form.Height)/2));
    };
  }
}
