/*
 * Builds a tabbed editor with one CleatGroupPanel per cleat group id, and moves each group's
 * values between a settings object and its panel. Load fills every panel and then calls Context.
 * Context uses the settings object's type and values to decide which landing-group tabs are shown,
 * then passes the object on to every panel. Read writes every panel back into the settings object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using UiText;

namespace SelleTra
{
  // ==================================================================
  // Cleat settings panel: one tab per cleat group; the landing groups'
  // tabs show only while they apply to the current settings.
  // ==================================================================
  public sealed class CleatPanel : System.Windows.Forms.Panel
  {
    /// <summary>
    /// Keyed by group id, so a duplicate id across Groups and LandingGroups would make Add throw in
    /// the constructor.
    /// </summary>
    private readonly Dictionary<string, CleatGroupPanel> groups
      = new Dictionary<string, CleatGroupPanel>();
    private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
    private readonly Dictionary<string, TabPage> pages
      = new Dictionary<string, TabPage>();
    /// <summary>
    /// Re-entry guard: a Context call made while one is already running returns at once.
    /// </summary>
    private bool inContext;

    /// <summary>
    /// The prefix depends on which of two table prefixes the id starts with, falling back to a
    /// third table string. Ids ending in the table suffix get "Vertical" when that prefix is empty
    /// and the suffix text otherwise; every other id gets "Horizontal".
    /// </summary>
    private static string Lbl(string id)
    {
      string pre = id.StartsWith(StringTable.GetCachedString383()) ? "Stringer n " :
        id.StartsWith(StringTable.GetString52()) ? "Outer Stringer n " : StringTable.GetString8();
      return pre + (id.EndsWith(StringTable.GetCachedString420()) ? pre.Length == 0 ? "Vertical"
          : StringTable.GetCachedString420() : id.EndsWith("h") ? "Horizontal"
          : "Horizontal");
    }

    public CleatPanel()
    {
      Dock = DockStyle.Fill;
      Controls.Add(tabs);
      foreach (var g in CleatConfig.Groups.Concat(CleatConfig.LandingGroups))
      {
        var page = new TabPage(Lbl(g));
        var p = new CleatGroupPanel(g);
        groups.Add(g, p); pages.Add(g, page);
        page.Controls.Add(p);
        // Landing pages are built up front but kept out of the strip; Context adds them when they
        // apply, at the end of the strip, and removes them when they do not.
        if (!CleatConfig.LandingGroups.Contains(g)) tabs.TabPages.Add(page);
      }
      // SideTabs.Attach waits until the control has a handle and the message loop is running.
      HandleCreated += (s, e) => BeginInvoke(
        new Action(() => SideTabs.Attach(tabs, 140, false)));
    }

    public void Load(object s)
    {
      foreach (var kv in groups) kv.Value.Load(CleatConfig.Read(s, kv.Key));
      Context(s);
    }

    public void Context(object s)
    {
      if (inContext) return;
      inContext = true;
      try
      {
        bool openLanding = s is LorbeVik.Settings
          || s is StraightSettings stt && stt.Kind != LandKind.None;
        bool atStraight = s is StraightSettings ss ? true
          : s is LorbeVik.Settings ws && ws.StraightLanding;
        bool handrail = CleatConfig.Flag(s, "包含Handrail Cleats");
        bool withMain = s is StraightSettings ? true
          : CleatConfig.Number(s, StringTable.GetString182()) > 0;
        foreach (string g in CleatConfig.LandingGroups)
        {
          // Landing groups that start with the first table prefix follow openLanding and
          // atStraight; the others follow handrail and withMain. In both cases the id's suffix
          // must agree with the second flag.
          bool on = g.StartsWith(StringTable.GetCachedString383())
            ? openLanding && g.EndsWith(StringTable.GetCachedString420()) == atStraight
            : handrail && g.EndsWith(StringTable.GetCachedString420()) == withMain;
          // A page is touched only when its state changes, so repeated calls leave the tab order
          // alone.
          if (on && !tabs.TabPages.Contains(pages[g])) tabs.TabPages.Add(pages[g]);
          else if (!on && tabs.TabPages.Contains(pages[g])) tabs.TabPages.Remove(pages[g]);
        }
        foreach (var kv in groups) kv.Value.Context(s);
      } finally { inContext = false; }
    }

    public void Read(object s)
    {
      foreach (var kv in groups) kv.Value.Read().Save(s, kv.Key);
      // Sx.CleatSettingsVersion is always set to 3 after every group has been written back.
      CleatConfig.Set(s, Sx.CleatSettingsVersion, 3);
    }
  }
}
