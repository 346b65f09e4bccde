/*
 * Reads and clears rail flags on staircase set XML and matches drawing parts by layer prefix, role
 * and source. The int mode sets the scope: Infills turns every layer test and flag change off,
 * Handrail covers two layer prefixes and two flags, and All adds two more of each.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using IxteRo;

using NorvaRo;

using SelleTra;

using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml.Linq;

namespace Stairs;
/// <summary>
/// Rail component flags of staircase sets.
/// </summary>
static class RailOptions
{
  internal const int Handrail=0, Infills=1, All=2;

  internal static bool IsRailLayer(string layer,int mode)
  {
    // Null layers never match, and in Infills mode nothing matches.
    if(layer==null||mode==Infills) return false;
    return layer.StartsWith(UiText.StringTable.kc(),StringComparison.Ordinal)||
      layer.StartsWith(UiText.StringTable.kD(),StringComparison.Ordinal)||
      (mode==All&&(layer.StartsWith(UiText.StringTable.kd(),
        StringComparison.Ordinal)||
      layer.StartsWith(UiText.StringTable.kE(),StringComparison.Ordinal)));
  }

  internal static bool IsRailLayerName(string name)
    =>name==UiText.StringTable.GetString918()||name==UiText.StringTable.GetString919();
  /// <summary>
  /// True only when the element exists and both flags are present and false, since a missing flag
  /// counts as true.
  /// </summary>
  internal static bool IsActiveRail(XElement element)
    =>element!=null&&!ReadFlag(element,UiText.StringTable.GetString896(),true)&&
      !ReadFlag(element,UiText.StringTable.GetString879(),true);
  /// <summary>
  /// bool.Parse throws FormatException for any text other than true or false.
  /// </summary>
  static bool ReadFlag(XElement element,string name,bool fallback)
    =>element!=null&&element.Attribute(name)!=null?
      bool.Parse((string)element.Attribute(name)):fallback;

  /// <summary>Switches off the rail flags that the mode covers.</summary>
  internal static void ClearRailFlags(XElement element,int mode)
  {
    if(element==null||mode==Infills)
      return;
    element.SetAttributeValue(UiText.StringTable.GetString896(),false);
    element.SetAttributeValue(UiText.StringTable.GetString898(),
      false);
    if(mode!=All)
      return;
    element.SetAttributeValue(UiText.StringTable.GetString879(),
      false);
    element.SetAttributeValue(UiText.StringTable.GetString881(),
      false);
  }

  /// <summary>
  /// A part matches when its role is in roles, or when it has exactly the given role on a rail
  /// layer for the mode, or when its source is in sources. Missing attributes become a fallback
  /// string before the set lookups.
  /// </summary>
  internal static bool MatchesRailFilter(XElement part,string role,int mode,
    ISet<string> roles,ISet<string> sources)
  {
    string partRole=(string)part.Attribute(UiText.StringTable.GetString823());
    return roles.Contains(partRole??UiText.StringTable.GetString8())||
      partRole==role&&IsRailLayer((string)part.Attribute(
        UiText.StringTable.ke()),mode)||
      sources.Contains((string)part.Attribute(
        UiText.StringTable.kF())??UiText.StringTable.GetString8());
  }
}
